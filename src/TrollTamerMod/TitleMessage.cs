/*
 * Builds a one-time welcome window with Unity UI the first time FejdStartup.Start runs in a
 * session, unless the player has turned it off through a saved preference. Build creates a
 * screen-space overlay canvas and lays every panel out in a 1024×768 reference space. MakePanel
 * converts those top-left rectangles into centred anchored positions, and the window is then
 * scaled to fit the screen. Images come from embedded resources or from files next to the
 * assembly. ICO and BMP data that Unity's loader cannot read are decoded by hand. Only one canvas
 * exists at a time; s_canvas is the shared handle that Show, Close and IsOpen all check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TrollBuildingMod;

namespace TrollTamerMod
{
[HarmonyPatch]
public static class TitleMessage
{

    /// <summary>
    /// Targets opened by the three social buttons. The click handler skips an empty value, so that
    /// button then does nothing.
    /// </summary>
    public const string DiscordUrl = "https://discord.com/users/000000000000000000";
    public const string SteamUrl   = "https://steamcommunity.com/id/example_author/";
    public const string KofiUrl    = "https://ko-fi.com/example_author";


    /// <summary>
    /// Size of the reference layout. Every rectangle below is in these units, and MakePanel centres
    /// against half of each value.
    /// </summary>
    public const float RefW = 1024f;
    public const float RefH = 768f;

    /// <summary>
    /// Layout rectangles measured from the window's top-left corner with y growing downward. They
    /// are reused both for placing widgets and for drawing the fallback frames, so changing one
    /// moves the widget and its frame together.
    /// </summary>
    private static readonly Rect RHeader  = new Rect( 43f,  53f, 936f, 151f);
    private static readonly Rect RContent = new Rect( 43f, 225f, 579f, 417f);
    private static readonly Rect RBtn1    = new Rect(664f, 236f, 309f, 87f);
    private static readonly Rect RBtn2    = new Rect(664f, 347f, 309f, 84f);
    private static readonly Rect RBtn3    = new Rect(664f, 450f, 309f, 87f);
    private static readonly Rect RFooter  = new Rect( 43f, 648f, 936f, 50f);

    /// <summary>
    /// Inner padding of the content box. The viewport insets and the scrollbar track height both
    /// derive from these values.
    /// </summary>
    private const  float PadSide      = 26f;
    private const  float PadTop       = 24f;
    private const  float PadBottom    = 24f;
    /// <summary>
    /// Position and edge length of the square header picture, in reference units.
    /// </summary>
    private const  float TitlePx      = 745f;
    private const  float TitlePy      = 70f;
    private const  float TitleSize    = 130f;
    /// <summary>
    /// Fraction of the header picture's width, from its left edge, that LoadLeftFadeImage fades
    /// from transparent to opaque.
    /// </summary>
    private const  float TitleFadeShare = 0.42f;
    private const  float ScrollbarWidth = 14f;

    /// <summary>
    /// PlayerPrefs key whose value 1 suppresses the automatic display. The footer toggle flips it
    /// between 0 and 1.
    /// </summary>
    private const string HidePrefKey = "RideOnTroll_HideTitleMessage_v1";

    /// <summary>
    /// Set on the first FejdStartup.Start postfix, so later calls in the same process never
    /// auto-open the window, even after it is closed.
    /// </summary>
    private static bool s_sessionShown = false;
    /// <summary>
    /// Root of the whole overlay. Non-null means open; Close destroys it and resets it to null.
    /// </summary>
    private static GameObject s_canvas;

    /// <summary>
    /// A high canvas sorting order, so this overlay draws above overlay canvases with lower order.
    /// </summary>
    private const int SortingOrder = 9000;

    /// <summary>
    /// Frame sprites keyed by frame name. They are generated once and reused when the window is
    /// rebuilt; an entry whose sprite has been destroyed compares equal to null and is regenerated.
    /// </summary>
    private static readonly Dictionary<string, Sprite> s_procFrameCache = new Dictionary<string, Sprite>();

    /// <summary>
    /// Localised body texts in Unity rich-text markup. All four are passed to TrollWalkLoc.T, which
    /// returns the one shown.
    /// </summary>
    private const string BodyEn =
"\n" +
"Thank you for installing <color=#FFB833>RideOnTroll</color> — trolls here are not just enemies: they can be tamed, ridden, sent on routes, and even built upon.\n\n" +
"<color=#FFD700><b>Quick start</b></color>\n\n" +
"• <color=#55FF88>Taming:</color> a wild troll must chase you for <b>60 seconds</b> without landing a single hit. Do not hit back — a single hit ruins taming forever.\n\n" +
"• <color=#55FF88>Menu:</color> look at a tamed troll and press <color=#55AAFF>[Y]</color> — radial menu: freeze, gathering (wood / stone / copper), and map routes.\n\n" +
"• <color=#55FF88>Riding:</color> hold <color=#55AAFF>[E]</color> near a tamed troll to climb onto its shoulders. WASD — move, LMB — attack, RMB — power attack, MMB — throw a rock, E — dismount.\n\n" +
"• <color=#55FF88>Building:</color> take the hammer and aim at the troll's back — place structures directly on it and get a walking fortress.\n\n" +
"• <color=#55FF88>Care:</color> throw raw meat on the ground — the troll will eat and heal itself. Freeze mode turns it into a safe statue (a strong hit wakes it up).\n\n" +
"Good luck on your journey — and watch out for trees. Trolls don't.\n";

    private const string BodyRu =
"\n" +
"Спасибо за установку <color=#FFB833>RideOnTroll</color> — тролли здесь не просто враги: их можно приручить, оседлать, отправить в путь и даже обстроить.\n\n" +
"<color=#FFD700><b>Быстрый старт</b></color>\n\n" +
"• <color=#55FF88>Приручение:</color> дикий тролль должен гнаться за вами <b>60 секунд</b>, не попав ни разу. Не бейте в ответ — один удар навсегда срывает приручение.\n\n" +
"• <color=#55FF88>Меню:</color> наведите взгляд на приручённого тролля и нажмите <color=#55AAFF>[Y]</color> — радиальное меню: заморозка, добыча (дерево / камень / медь) и маршруты по карте.\n\n" +
"• <color=#55FF88>Верховая езда:</color> зажмите <color=#55AAFF>[E]</color> у приручённого тролля, чтобы забраться на плечи. WASD — движение, ЛКМ — удар, ПКМ — мощный удар, СКМ — бросок камня, E — слезть.\n\n" +
"• <color=#55FF88>Строительство:</color> возьмите молот и наведите на спину тролля — ставьте постройки прямо на него и получите ходячую крепость.\n\n" +
"• <color=#55FF88>Забота:</color> бросьте сырое мясо на землю — тролль съест и полечится. Режим заморозки превращает его в безопасную статую (сильный удар будит).\n\n" +
"Удачи в пути — и берегите деревья. Тролли не берегут.\n";

    private const string BodyUk =
"\n" +
"Дякуємо за встановлення <color=#FFB833>RideOnTroll</color> — тролі тут не просто вороги: їх можна приручити, осідлати, відправити в дорогу та навіть забудувати.\n\n" +
"<color=#FFD700><b>Швидкий старт</b></color>\n\n" +
"• <color=#55FF88>Приручення:</color> дикий троль має гнатися за вами <b>60 секунд</b>, не влучивши жодного разу. Не бийте у відповідь — один удар назавжди зриває приручення.\n\n" +
"• <color=#55FF88>Меню:</color> наведіть погляд на прирученого троля та натисніть <color=#55AAFF>[Y]</color> — радіальне меню: заморожування, видобуток (дерево / камінь / мідь) та маршрути по карті.\n\n" +
"• <color=#55FF88>Верхова їзда:</color> затисніть <color=#55AAFF>[E]</color> біля прирученого троля, щоб видертися на плечі. WASD — рух, ЛКМ — удар, ПКМ — потужний удар, СКМ — кидок каменя, E — злізти.\n\n" +
"• <color=#55FF88>Будівництво:</color> візьміть молот та наведіть на спину троля — будуйте просто на ньому й отримайте ходячу фортецю.\n\n" +
"• <color=#55FF88>Турбота:</color> киньте сире м'ясо на землю — троль з'їсть і підлікується. Режим заморожування перетворює його на безпечну статую (сильний удар будить).\n\n" +
"Успіхів у дорозі — і бережіть дерева. Тролі їх не бережуть.\n";

    private const string BodyEs =
"\n" +
"Gracias por instalar <color=#FFB833>RideOnTroll</color> — aquí los troles no son solo enemigos: se pueden domesticar, montar, enviar en rutas e incluso construir sobre ellos.\n\n" +
"<color=#FFD700><b>Inicio rápido</b></color>\n\n" +
"• <color=#55FF88>Domesticación:</color> un trol salvaje debe perseguirte durante <b>60 segundos</b> sin acertar ningún golpe. NO ataques de vuelta — un solo golpe arruina la domesticación para siempre.\n\n" +
"• <color=#55FF88>Menú:</color> mira a un trol domesticado y pulsa <color=#55AAFF>[Y]</color> — menú radial: congelar, recolectar (madera / piedra / cobre) y rutas en el mapa.\n\n" +
"• <color=#55FF88>Montura:</color> mantén <color=#55AAFF>[E]</color> cerca de un trol domesticado para subir a sus hombros. WASD — movimiento, Clic Izq — ataque, Clic Der — ataque fuerte, Clic Central — lanzar roca, E — desmontar.\n\n" +
"• <color=#55FF88>Construcción:</color> toma el martillo y apunta a la espalda del trol — coloca estructuras directamente sobre él para conseguir una fortaleza andante.\n\n" +
"• <color=#55FF88>Cuidado:</color> tira carne cruda al suelo — el trol comerá y recuperará salud. El modo congelar lo convierte en una estatua segura (un golpe fuerte lo despierta).\n\n" +
"¡Buena suerte en tu viaje — y cuida los árboles. Los troles no lo hacen.\n";

    /// <summary>
    /// Harmony postfix, so it runs after the patched Start has finished. The guards below decide
    /// whether the window appears.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), "Start"), HarmonyPostfix]
    public static void FejdStartup_Start_TitleMessage(FejdStartup __instance)
    {
        if (__instance == null) return;
        if (s_sessionShown) return;
        // Marked as shown before the preference check, so a player who has hidden the window is
        // not re-checked on every later Start call.
        s_sessionShown = true;

        // The default of 0 means that a missing key still shows the window.
        if (PlayerPrefs.GetInt(HidePrefKey, 0) == 1) return;

        Show();
    }

    /// <summary>
    /// True while the overlay canvas exists.
    /// </summary>
    public static bool IsOpen => s_canvas != null;

    /// <summary>
    /// Opens the window unless it is already open. If building throws partway through, Close
    /// removes whatever was created, so no half-built canvas stays on screen.
    /// </summary>
    public static void Show()
    {
        if (s_canvas != null) return;
        try { Build(); }
        catch (Exception) { Close(); }
    }

    /// <summary>
    /// Destroys the canvas and all of its children. Does nothing when already closed, so it is safe
    /// to call twice.
    /// </summary>
    public static void Close()
    {
        if (s_canvas == null) return;
        UnityEngine.Object.Destroy(s_canvas);
        s_canvas = null;
    }

    /// <summary>
    /// Builds the entire hierarchy in order. The canvas and raycaster come first, then a
    /// full-screen click blocker, then the window on top of it, and finally the layer is forced
    /// across every child. Any exception propagates to Show.
    /// </summary>
    private static void Build()
    {
        // Layer 5 is Unity's built-in UI layer. DontDestroyOnLoad keeps the overlay alive across
        // scene loads until Close destroys it.
        s_canvas = new GameObject("TitleMessageCanvas");
        s_canvas.layer = 5;
        UnityEngine.Object.DontDestroyOnLoad(s_canvas);

        Canvas canvas = s_canvas.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = SortingOrder;
        // Without a GraphicRaycaster the buttons on this canvas would receive no clicks.
        s_canvas.AddComponent<GraphicRaycaster>();

        // TitleMessageWindow lives on the canvas root, so it is destroyed together with the
        // window.
        s_canvas.AddComponent<TitleMessageWindow>();

        // UI input needs an EventSystem. One is created only when the scene has none.
        EnsureEventSystem();

        // A translucent full-screen backdrop, created before the window so it sits behind it.
        // Clicking anywhere outside the window closes it, because the window's own Image
        // intercepts clicks inside its area.
        RectTransform blocker = StretchNew("ClickBlocker", s_canvas.transform);
        Image blockerImg = blocker.gameObject.AddComponent<Image>();
        blockerImg.color = new Color(0f, 0f, 0f, 0.55f);
        Button blockerBtn = blocker.gameObject.AddComponent<Button>();
        blockerBtn.targetGraphic = blockerImg;
        blockerBtn.onClick.AddListener(delegate { Close(); });

        // A window at (0,0) with the full reference size gets anchoredPosition (0,0), so it is
        // centred on the screen.
        RectTransform window = MakePanel(s_canvas.transform, "Window", 0f, 0f, TitleMessage.RefW, TitleMessage.RefH);

        // Fits the window with a margin of 80 horizontally and 120 vertically. For example, at
        // 1920×1080 the ratios are 1920/1104≈1.74 and 1080/888≈1.22, so the scale is 1.22. The
        // result is clamped to the range 0.55–1.35.
        float windowScale = Mathf.Clamp(Mathf.Min(Screen.width / (TitleMessage.RefW + 80f), Screen.height / (TitleMessage.RefH + 120f)), 0.55f, 1.35f);
        window.localScale = Vector3.one * windowScale;

        Image wimg = window.gameObject.AddComponent<Image>();

        // When a background picture is found it replaces the plain fill, and no procedural frames
        // are drawn.
        Sprite msgSprite = LoadImageAsset("message.png");
        if (msgSprite != null)
        {
            wimg.sprite = msgSprite;
            wimg.color = Color.white;
            wimg.preserveAspect = false;
        }
        else
        {
            // Fallback look: a dark fill plus thin outline frames around each layout rectangle.
            wimg.color = new Color(0.04f, 0.08f, 0.11f, 0.98f);
            DrawProceduralFrames(window);
        }

        // Children are added after the background, so they draw above it in sibling order.
        BuildHeader(window);
        BuildContent(window);
        BuildSocialButtons(window);
        BuildFooter(window);

        // Re-applies layer 5 to every object under the canvas. This also covers components whose
        // helpers created their own objects.
        SetLayerRecursive(s_canvas.transform, 5);
    }

    /// <summary>
    /// The header holds a rich-text title on the left and a square picture on the right, at
    /// TitlePx/TitlePy.
    /// </summary>
    private static void BuildHeader(Transform root)
    {
        RectTransform textPanel = MakePanel(root, "Title", 75f, 60f, 520f, 137f);
        MakeText(textPanel, "TitleText", "<color=#FFB833><b>RideOnTroll</b></color>", 34, new Color(0.93f, 0.95f, 0.97f), FontStyle.Normal);

        RectTransform picPanel = MakePanel(root, "HeaderPicture", TitlePx, TitlePy, TitleSize, TitleSize);
        Image pic = picPanel.gameObject.AddComponent<Image>();
        // The picture's left side is faded so it blends into the panel. If the file is missing, a
        // solid blue square is shown instead.
        Sprite titleImg = LoadLeftFadeImage("title_image.png");
        if (titleImg != null)
        {
            pic.sprite = titleImg;
            pic.preserveAspect = true;
        }
        else
        {
            pic.color = new Color(0.30f, 0.55f, 0.80f, 1f);
        }
        // Clicks pass through the picture to whatever lies beneath it.
        pic.raycastTarget = false;
    }

    /// <summary>
    /// Builds a vertically scrolling text area inside RContent. The container holds a scrollbar
    /// track on its right edge and a masked viewport. Inside the viewport, a body Text grows to its
    /// preferred height, and the ScrollRect moves it.
    /// </summary>
    private static void BuildContent(Transform root)
    {

        Rect rc = RContent;
        RectTransform container = MakePanel(root, "Content", rc.x, rc.y, rc.width, rc.height);

        // Track anchored to the right edge and stretched vertically. The negative height delta
        // shrinks it by PadTop+PadBottom (48), and it is moved 8 units inward from the edge.
        RectTransform scrollTrack = MakeAnchor(container, "Scrollbar",
            new Vector2(1f, 0f), new Vector2(1f, 1f),
            new Vector2(ScrollbarWidth, -PadTop - PadBottom),
            new Vector2(-8f, 0f));
        // The pivot is set after MakeAnchor, on the right edge, so the track's width grows
        // leftward from the anchor.
        scrollTrack.pivot = new Vector2(1f, 0.5f);
        Image trackBg = scrollTrack.gameObject.AddComponent<Image>();
        trackBg.color = new Color(0.08f, 0.12f, 0.16f, 0.55f);

        // The handle fills the track. The Scrollbar then resizes and moves it to reflect the
        // scroll position.
        RectTransform scrollHandle = MakeAnchor(scrollTrack, "Handle",
            Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        Image handleGfx = scrollHandle.gameObject.AddComponent<Image>();
        handleGfx.color = new Color(0.45f, 0.52f, 0.60f, 0.9f);
        Scrollbar scrollbar = scrollTrack.gameObject.AddComponent<Scrollbar>();
        scrollbar.handleRect = scrollHandle;
        scrollbar.targetGraphic = handleGfx;
        // BottomToTop matches a ScrollRect's vertical position, where 1 means the top.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;

        // The viewport stretches over the container, then the offsets below inset it by the
        // padding. On the right it also leaves the scrollbar width plus 4 units of gap.
        RectTransform viewport = MakeAnchor(container, "Viewport",
            new Vector2(0f, 0f), new Vector2(1f, 1f),
            Vector2.zero, Vector2.zero);
        viewport.offsetMin = new Vector2(PadSide, PadBottom);
        viewport.offsetMax = new Vector2(-PadSide - ScrollbarWidth - 4f, -PadTop);
        Image viewportImg = viewport.gameObject.AddComponent<Image>();
        viewportImg.color = Color.clear;
        // A clear Image plus RectMask2D clips the body to the viewport. The Image also gives the
        // drag area something to raycast against.
        viewport.gameObject.AddComponent<RectMask2D>();

        // The body is anchored to the top edge with a top pivot, so the text grows downward as
        // ContentSizeFitter sets its height.
        RectTransform body = MakeAnchor(viewport, "Body",
            new Vector2(0f, 1f), new Vector2(1f, 1f),
            Vector2.zero, Vector2.zero);
        body.pivot = new Vector2(0.5f, 1f);
        Text bodyText = body.gameObject.AddComponent<Text>();
        bodyText.font = GetFont();
        // TrollWalkLoc.T receives the English, Russian, Ukrainian and Spanish variants, in that
        // order.
        bodyText.text = TrollWalkLoc.T(BodyEn, BodyRu, BodyUk, BodyEs);
        bodyText.fontSize = 16;
        bodyText.color = new Color(0.88f, 0.90f, 0.94f);
        bodyText.alignment = TextAnchor.UpperLeft;
        bodyText.horizontalOverflow = HorizontalWrapMode.Wrap;
        // Vertical overflow is allowed so that the preferred height reflects the full text, which
        // lets the fitter size the body and the ScrollRect scroll it.
        bodyText.verticalOverflow = VerticalWrapMode.Overflow;
        bodyText.raycastTarget = false;
        ContentSizeFitter fitter = body.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // The ScrollRect goes on the container, so dragging anywhere in the content box scrolls.
        // Clamped movement stops the text from being pulled past its ends.
        ScrollRect scroll = container.gameObject.AddComponent<ScrollRect>();
        scroll.content = body;
        scroll.viewport = viewport;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 35f;
        scroll.verticalScrollbar = scrollbar;
        // AutoHide hides the scrollbar when the text fits without scrolling.
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
    }

    /// <summary>
    /// Three link buttons placed in RBtn1..RBtn3. Each tries its logo files in order and falls back
    /// to a coloured disc.
    /// </summary>
    private static void BuildSocialButtons(Transform root)
    {
        MakeSocialButton(root, RBtn1, LoadFirstSprite("discord-logo.png", "discord-logo.ico"),
            new Color32(88, 101, 242, 255), "Discord",
            TrollWalkLoc.T("Author's Discord page", "Страница автора в Discord", "Сторінка автора в Discord", "Página del autor en Discord"),
            DiscordUrl);

        MakeSocialButton(root, RBtn2, LoadFirstSprite("steam-logo.png", "steam-logo.ico"),
            new Color32(171, 183, 196, 255), "Steam",
            TrollWalkLoc.T("Author's Steam page", "Страница автора в Steam", "Сторінка автора в Steam", "Página del autor en Steam"),
            SteamUrl);

        MakeSocialButton(root, RBtn3,
            LoadFirstSprite("kofi-symbol.png", "kofi-symbol.ico", "kofi_symbol.png", "kofi_symbol.ico"),
            new Color32(41, 171, 226, 255), "Ko-fi",
            TrollWalkLoc.T("Support the author", "Поддержать автора", "Підтримати автора", "Apoyar al autor"),
            KofiUrl);
    }

    /// <summary>
    /// Builds one invisible button over a frame area: an icon on the left and a two-line label on
    /// the right. All positions are local to the button's centre. Clicking opens the url through
    /// Application.OpenURL.
    /// </summary>
    private static void MakeSocialButton(Transform root, Rect r, Sprite icon, Color32 fallbackColor, string name, string subtitle, string url)
    {
        RectTransform btn = MakePanel(root, "Btn_" + name, r.x, r.y, r.width, r.height);
        Image bimg = btn.gameObject.AddComponent<Image>();
        // The base Image is fully transparent. Only the ColorBlock tints below make it visible, on
        // hover or on press.
        bimg.color = new Color(1f, 1f, 1f, 0f);
        Button b = btn.gameObject.AddComponent<Button>();
        b.targetGraphic = bimg;
        ColorBlock colors = b.colors;
        colors.fadeDuration = 0.08f;

        colors.normalColor      = new Color(1f, 1f, 1f, 0f);
        colors.highlightedColor = new Color(0.62f, 0.84f, 1f, 0.13f);
        colors.pressedColor     = new Color(0.45f, 0.65f, 1f, 0.22f);
        colors.selectedColor    = new Color(1f, 1f, 1f, 0.05f);
        colors.disabledColor    = new Color(1f, 1f, 1f, 0f);
        b.colors = colors;
        b.onClick.AddListener(delegate
        {
            if (string.IsNullOrEmpty(url)) return;
            Application.OpenURL(url);
        });

        // If every logo file failed to load, a disc of fallbackColor is drawn instead.
        Sprite iconSprite = icon != null ? icon : CreateColoredIcon(fallbackColor);
        // The icon leaves at least 15 units above and below, capped at 52. For RBtn1 (height 87):
        // min(57,52) = 52.
        float iconSize = Mathf.Min(r.height - 30f, 52f);
        // The icon's centre sits 20 units in from the left edge. For width 309: -154.5+20+26 =
        // -108.5.
        float iconCx = -r.width * 0.5f + 20f + iconSize * 0.5f;
        RectTransform iconRt = MakeLocal(btn, "Icon", iconCx, 0f, iconSize, iconSize);
        Image iconImg = iconRt.gameObject.AddComponent<Image>();
        iconImg.sprite = iconSprite;
        iconImg.preserveAspect = true;
        iconImg.raycastTarget = false;

        // The label spans from 12 units right of the icon to 16 units before the right edge. For
        // RBtn1: -70.5 to 138.5, which gives a centre of 34 and a width of 209.
        float textLeft = -r.width * 0.5f + 20f + iconSize + 12f;
        float textRight = r.width * 0.5f - 16f;
        RectTransform labTf = MakeLocal(btn, "Label", (textLeft + textRight) * 0.5f, 0f, textRight - textLeft, r.height - 16f);
        Text labText = labTf.gameObject.AddComponent<Text>();
        labText.font = GetFont();
        // The name is bold at font size 21; the subtitle line is set to size 13 through rich text.
        labText.text = "<b>" + name + "</b>\n<size=13>" + subtitle + "</size>";
        labText.fontSize = 21;
        labText.color = new Color(0.92f, 0.94f, 0.98f);
        labText.alignment = TextAnchor.MiddleCenter;
        labText.raycastTarget = false;
    }

    /// <summary>
    /// The footer has three pieces: version text, a close hint, and a clickable "don't show again"
    /// toggle whose label is recomputed after each click.
    /// </summary>
    private static void BuildFooter(Transform root)
    {
        RectTransform infoPanel = MakePanel(root, "FooterInfo", 63f, 652f, 380f, 42f);
        MakeText(infoPanel, "Txt", "RideOnTroll <color=#FFB833>v1.0.0</color>", 15, new Color(0.75f, 0.78f, 0.83f));

        RectTransform hintPanel = MakePanel(root, "FooterHint", 460f, 652f, 220f, 42f);
        MakeText(hintPanel, "Txt", TrollWalkLoc.T("[Esc] — close", "[Esc] — закрыть", "[Esc] — закрити", "[Esc] — cerrar"), 14, new Color(0.62f, 0.66f, 0.72f));

        // The toggle is a transparent Button, like the social buttons, but with a warmer hover
        // tint.
        RectTransform toggle = MakePanel(root, "HideToggle", 700f, 652f, 270f, 42f);
        Image toggleImg = toggle.gameObject.AddComponent<Image>();
        toggleImg.color = new Color(1f, 1f, 1f, 0f);
        Button toggleBtn = toggle.gameObject.AddComponent<Button>();
        toggleBtn.targetGraphic = toggleImg;
        ColorBlock toggleColors = toggleBtn.colors;
        toggleColors.fadeDuration = 0.08f;
        toggleColors.normalColor      = new Color(1f, 1f, 1f, 0f);
        toggleColors.highlightedColor = new Color(1f, 0.85f, 0.40f, 0.10f);
        toggleColors.pressedColor     = new Color(1f, 0.85f, 0.40f, 0.20f);
        toggleColors.selectedColor    = new Color(1f, 1f, 1f, 0.04f);
        toggleColors.disabledColor    = new Color(1f, 1f, 1f, 0f);
        toggleBtn.colors = toggleColors;
        // The label is captured by the click delegate so that the checkbox text can be refreshed
        // in place.
        Text label = MakeText(toggle, "Txt", HideLabel(), 14, new Color(0.78f, 0.81f, 0.86f));
        toggleBtn.onClick.AddListener(delegate
        {
            // Flips the stored value (1 becomes 0, anything else becomes 1) and saves at once, so
            // the choice survives a crash or a forced exit.
            int cur = PlayerPrefs.GetInt(HidePrefKey, 0);
            PlayerPrefs.SetInt(HidePrefKey, cur == 1 ? 0 : 1);
            PlayerPrefs.Save();
            label.text = HideLabel();
        });
    }

    /// <summary>
    /// Reads the current preference and renders it as a "[x]" or "[ ]" box before the localised
    /// caption.
    /// </summary>
    private static string HideLabel()
    {
        bool hidden = PlayerPrefs.GetInt(HidePrefKey, 0) == 1;
        string box = hidden ? "[x]" : "[ ]";
        return box + " " + TrollWalkLoc.T("Don't show again", "Больше не показывать", "Більше не показувати", "No volver a mostrar");
    }

    /// <summary>
    /// Draws outline frames over all six layout rectangles in one shared colour. This is used only
    /// when no background picture is available.
    /// </summary>
    private static void DrawProceduralFrames(Transform root)
    {
        Color c = new Color(0.45f, 0.56f, 0.66f, 0.55f);
        DrawFrameRect(root, "Frame_Header", RHeader, c);
        DrawFrameRect(root, "Frame_Content", RContent, c);
        DrawFrameRect(root, "Frame_Btn1", RBtn1, c);
        DrawFrameRect(root, "Frame_Btn2", RBtn2, c);
        DrawFrameRect(root, "Frame_Btn3", RBtn3, c);
        DrawFrameRect(root, "Frame_Footer", RFooter, c);
    }

    /// <summary>
    /// Reuses a cached frame sprite for this key, or builds one at the rectangle's rounded pixel
    /// size, then places it without blocking clicks.
    /// </summary>
    private static void DrawFrameRect(Transform root, string key, Rect r, Color c)
    {
        Sprite spr;
        if (!s_procFrameCache.TryGetValue(key, out spr) || spr == null)
        {
            spr = CreateRectFrameSprite(Mathf.RoundToInt(r.width), Mathf.RoundToInt(r.height), c, 2);
            s_procFrameCache[key] = spr;
        }
        RectTransform rt = MakePanel(root, key, r.x, r.y, r.width, r.height);
        Image img = rt.gameObject.AddComponent<Image>();
        img.sprite = spr;
        img.raycastTarget = false;
    }

    /// <summary>
    /// Creates a w×h texture whose outer t pixels on every side are colour c and whose inside is
    /// transparent. Sizes below 4 are raised to 4.
    /// </summary>
    private static Sprite CreateRectFrameSprite(int w, int h, Color c, int t)
    {
        w = Mathf.Max(4, w);
        h = Mathf.Max(4, h);
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        Color32 on = c;
        Color32 off = new Color32(0, 0, 0, 0);
        var pixels = new Color32[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Row y=0 is the bottom of a Unity texture. Because the test is symmetric, top and
                // bottom borders are both covered.
                bool border = x < t || y < t || x >= w - t || y >= h - t;
                pixels[y * w + x] = border ? on : off;
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply();
        tex.wrapMode = TextureWrapMode.Clamp;
        // The pivot is at the centre with 100 pixels per unit. The Image stretches the sprite to
        // the panel size anyway.
        return Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f);
    }

    /// <summary>
    /// Tries each file name in order, without warnings, and returns the first sprite that loads, or
    /// null if none does.
    /// </summary>
    private static Sprite LoadFirstSprite(params string[] names)
    {
        for (int i = 0; i < names.Length; i++)
        {

            var s = LoadImageAsset(names[i], false);
            if (s != null) return s;
        }
        return null;
    }

    /// <summary>
    /// Finds image bytes in embedded resources first, then in files beside the assembly. ICO
    /// containers are unwrapped to a single image. The bytes are then decoded by Unity's loader,
    /// with a hand-written BMP decoder as a fallback. Any failure along the way yields null rather
    /// than an exception.
    /// </summary>
    private static Sprite LoadImageAsset(string fileName, bool warnIfMissing = true)
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            string[] manifest;
            // If resources cannot be listed, the empty array makes every search below return null,
            // and loading falls through to disk files.
            try { manifest = asm.GetManifestResourceNames(); }
            catch { manifest = new string[0]; }

            // First match: a resource name that ends with the requested name, ignoring case.
            string manifestName = FindResource(manifest, r =>
                r.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));

            if (manifestName == null)
            {
                // Second try with only the file-name part, for callers that pass a path.
                manifestName = FindResource(manifest, r =>
                    r.EndsWith(System.IO.Path.GetFileName(fileName), StringComparison.OrdinalIgnoreCase));
            }
            if (manifestName == null)
            {
                // Last try: any resource with the same extension whose lower-cased name contains
                // the stem. For example, "steam-logo.png" would also match a resource named with a
                // prefix such as "x.UI.steam-logo.png".
                string stem = System.IO.Path.GetFileNameWithoutExtension(fileName).ToLowerInvariant();
                string ext = System.IO.Path.GetExtension(fileName).ToLowerInvariant();
                manifestName = FindResource(manifest, r =>
                {
                    string lower = r.ToLowerInvariant();
                    return lower.EndsWith(ext) && lower.Contains(stem);
                });
            }

            // data stays null if no resource matched or no stream was opened. That null triggers
            // the disk search.
            byte[] data = null;
            if (manifestName != null)
            {
                using (System.IO.Stream stream = asm.GetManifestResourceStream(manifestName))
                {
                    if (stream != null)
                    {
                        // The buffer is sized from the stream length and filled by a single Read
                        // call.
                        data = new byte[stream.Length];
                        stream.Read(data, 0, data.Length);
                    }
                }
            }

            if (data == null)
            {
                // Searches four folders relative to the assembly and keeps the first existing
                // file.
                string asmDir = System.IO.Path.GetDirectoryName(asm.Location) ?? "";
                string[] candidates = new[]
                {
                    System.IO.Path.Combine(asmDir, "pic", fileName),
                    System.IO.Path.Combine(asmDir, "UI", "pic", fileName),
                    System.IO.Path.Combine(asmDir, "UI", fileName),
                    System.IO.Path.Combine(asmDir, fileName)
                };
                foreach (var c in candidates)
                {
                    if (!System.IO.File.Exists(c)) continue;
                    data = System.IO.File.ReadAllBytes(c);
                    break;
                }
            }

            // Nothing found, or a zero-length file, returns null with no further attempts.
            if (data == null || data.Length == 0)
            {
                return null;
            }

            byte[] texData = data;

            // These four leading bytes mark an ICO container, so its largest embedded image is
            // extracted first.
            if (data.Length > 4 && data[0] == 0x00 && data[1] == 0x00 && data[2] == 0x01 && data[3] == 0x00)
            {
                texData = ExtractIconImagePayload(data);
            }

            // A 2×2 placeholder texture. A successful LoadImage resizes it to the decoded image.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            bool loaded = TryLoadTexture(tex, texData);

            // Unity's loader handles PNG and JPG. Raw bitmap payloads, such as those inside icons,
            // go through TryDecodeBmpPayload, which returns a new texture.
            if (!loaded)
            {

                Texture2D bmpTex;
                if (TryDecodeBmpPayload(texData, out bmpTex))
                {
                    tex = bmpTex;
                    loaded = true;
                }
            }

            if (!loaded)
            {
                return null;
            }

            // The sprite covers the whole texture, with a centre pivot.
            return Sprite.Create(tex,
                new Rect(0f, 0f, tex.width, tex.height),
                new Vector2(0.5f, 0.5f), 100f);
        }
        catch (Exception)
        {
        }
        return null;
    }

    /// <summary>
    /// Linear scan that returns the first name accepted by match, or null.
    /// </summary>
    private static string FindResource(string[] manifest, Func<string, bool> match)
    {
        for (int i = 0; i < manifest.Length; i++)
            if (match(manifest[i])) return manifest[i];
        return null;
    }

    /// <summary>
    /// Calls LoadImage through reflection so the same code works whether it lives in
    /// ImageConversion as a static method or on Texture2D as an instance method. Returns false on
    /// empty input, when no method is found, or on any exception.
    /// </summary>
    private static bool TryLoadTexture(Texture2D tex, byte[] data)
    {
        if (tex == null || data == null || data.Length == 0) return false;
        try
        {
            // The ImageConversion type is looked up first in its own module, then in the main
            // engine assembly.
            Type conv = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                     ?? Type.GetType("UnityEngine.ImageConversion, UnityEngine");
            if (conv != null)
            {
                MethodInfo m = conv.GetMethod("LoadImage",
                    BindingFlags.Public | BindingFlags.Static,
                    null, new Type[] { typeof(Texture2D), typeof(byte[]) }, null);
                if (m != null)
                    return (bool)m.Invoke(null, new object[] { tex, data });
            }

            // The older instance form, Texture2D.LoadImage(byte[]).
            MethodInfo loader = typeof(Texture2D).GetMethod("LoadImage",
                BindingFlags.Public | BindingFlags.Instance,
                null, new Type[] { typeof(byte[]) }, null);
            if (loader != null)
                return (bool)loader.Invoke(tex, new object[] { data });
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Returns the bytes of the largest image listed in an ICO directory. On any inconsistency it
    /// returns the input unchanged, so the caller still tries to decode the original bytes.
    /// </summary>
    private static byte[] ExtractIconImagePayload(byte[] icoBytes)
    {
        // 22 bytes is a 6-byte header plus one 16-byte directory entry; anything shorter is passed
        // back untouched.
        if (icoBytes == null || icoBytes.Length < 22) return icoBytes;

        // The input already begins with the PNG signature, so no container needs unwrapping.
        if (icoBytes[0] == 0x89 && icoBytes[1] == 0x50 &&
            icoBytes[2] == 0x4E && icoBytes[3] == 0x47) return icoBytes;

        try
        {
            // The image count sits at offset 4 of the header; each directory entry is 16 bytes,
            // starting at offset 6.
            int count = BitConverter.ToUInt16(icoBytes, 4);
            if (count == 0) return icoBytes;

            int best = 0;
            int bestPx = -1;
            for (int i = 0; i < count; i++)
            {
                int entry = 6 + i * 16;
                int w = icoBytes[entry];
                // In an ICO entry, a width or height byte of 0 means 256. For example, a 0×0 entry
                // counts as 65536 pixels and wins over a 48×48 one.
                if (w == 0) w = 256;
                int h = icoBytes[entry + 1];
                if (h == 0) h = 256;
                int px = w * h;
                if (px > bestPx) { bestPx = px; best = i; }
            }

            // The chosen entry holds the payload size at +8 and its file offset at +12.
            int e = 6 + best * 16;
            int dataSize = BitConverter.ToInt32(icoBytes, e + 8);
            int dataOffset = BitConverter.ToInt32(icoBytes, e + 12);
            // If the payload would run past the end of the data, the whole input is returned
            // instead.
            if (dataOffset + dataSize > icoBytes.Length) return icoBytes;

            var payload = new byte[dataSize];
            Buffer.BlockCopy(icoBytes, dataOffset, payload, 0, dataSize);
            return payload;
        }
        catch { }
        return icoBytes;
    }

    /// <summary>
    /// Decodes an uncompressed or bit-field bitmap, either a full BMP file or a bare header as
    /// found inside icons, into an RGBA texture. It supports 32, 24, 16, 8, 4 and 1 bits per pixel.
    /// Returns false, with tex left null, on unsupported or truncated data.
    /// </summary>
    private static bool TryDecodeBmpPayload(byte[] p, out Texture2D tex)
    {
        tex = null;
        try
        {
            // 44 bytes is the smallest input this decoder reads: a 40-byte info header plus some
            // data.
            if (p == null || p.Length < 44) return false;
            // "BM" at the start means a file header is present; the info header then begins 14
            // bytes in.
            bool isBmpFile = p.Length > 14 && p[0] == 0x42 && p[1] == 0x4D;
            int hdrSize = isBmpFile ? 14 : 0;

            int infoSize = BitConverter.ToInt32(p, hdrSize);
            // Only the three standard info-header sizes are accepted.
            if (infoSize != 40 && infoSize != 108 && infoSize != 124) return false;
            if (hdrSize + infoSize > p.Length) return false;

            int w = BitConverter.ToInt32(p, hdrSize + 4);
            // A negative height means rows are stored top-first; a positive one means
            // bottom-first.
            int hRaw = BitConverter.ToInt32(p, hdrSize + 8);
            short bpp = BitConverter.ToInt16(p, hdrSize + 14);
            int compression = BitConverter.ToInt32(p, hdrSize + 16);
            if (w <= 0 || hRaw == 0) return false;
            if (compression != 0 && compression != 3) return false;

            // The sign records row order. The magnitude is the stored height, which may include
            // mask rows.
            bool topDown = hRaw < 0;
            int fullH = Mathf.Abs(hRaw);

            int bytesPerRow;
            // Rows are padded to 4 bytes. For example, 24 bpp at width 5 is 15 bytes, and
            // (15+3)&~3 = 16.
            switch (bpp)
            {
                case 32: bytesPerRow = w * 4; break;
                case 24: bytesPerRow = ((w * 3) + 3) & ~3; break;
                case 16: bytesPerRow = ((w * 2) + 3) & ~3; break;
                case 8:  bytesPerRow = (w + 3) & ~3; break;
                case 4:  bytesPerRow = (((w + 1) / 2) + 3) & ~3; break;
                // For 1 bpp, whole 32-bit words per row. For example, width 33 gives ((64)>>5)<<2
                // = 8 bytes.
                case 1:  bytesPerRow = (((w + 31) >> 5) << 2); break;
                default: return false;
            }
            // The 1-bit transparency mask uses the same 32-bit word padding as 1 bpp colour data.
            int maskRowBytes = (((w + 31) >> 5) << 2);

            int pixelOffset = hdrSize + infoSize;
            int h;
            bool andMask;
            // Full BMP files never carry a mask. Their whole height is colour data, and it must
            // fit in the buffer.
            if (isBmpFile)
            {
                h = fullH;
                andMask = false;
                if (pixelOffset + bytesPerRow * h > p.Length) return false;
            }
            else if ((fullH & 1) == 0 && pixelOffset + bytesPerRow * (fullH / 2) + maskRowBytes * (fullH / 2) <= p.Length)
            {

                // A bare header with an even height that fits both halves is treated as colour
                // rows plus an equal number of 1-bit mask rows, as in icons. So a stored height of
                // 64 gives a 32-row image.
                h = fullH / 2;
                andMask = true;
            }
            else
            {
                h = fullH;
                andMask = false;
                if (pixelOffset + bytesPerRow * h > p.Length) return false;
            }
            // Zero-height images and anything over 16M pixels are rejected before allocation.
            if (h <= 0 || w * h > 16 * 1024 * 1024) return false;

            Color32[] palette = null;
            // Palette images store 4-byte blue-green-red-padding entries right after the header.
            // The count at offset 32 of the info header, when zero, defaults to 2^bpp. Palette
            // entries that run past the buffer stay black.
            if (bpp <= 8)
            {
                int clr = BitConverter.ToInt32(p, hdrSize + 32);
                if (clr <= 0) clr = 1 << bpp;
                palette = new Color32[clr];
                for (int i = 0; i < clr; i++)
                {
                    int e = pixelOffset + i * 4;
                    if (e + 4 > p.Length) break;

                    palette[i] = new Color32(p[e + 2], p[e + 1], p[e], 255);
                }
                // Pixel data is taken to start right after the palette.
                pixelOffset += clr * 4;
            }
            else if (compression == 3 && infoSize == 40)
            {
                // Bit-field compression with a 40-byte header is followed by 12 bytes of channel
                // masks, which are skipped.
                pixelOffset += 12;
            }

            // Buffer length is checked once more after the palette and mask offsets have moved
            // pixelOffset.
            int pixelBytes = bytesPerRow * h;
            if (pixelOffset + pixelBytes > p.Length) return false;
            int maskOffset = pixelOffset + pixelBytes;
            // If the mask would run past the data, the image is kept with no mask applied instead
            // of failing.
            if (andMask && maskOffset + maskRowBytes * h > p.Length) andMask = false;

            var out32 = new Color32[w * h];
            bool anyAlpha = false;
            for (int y = 0; y < h; y++)
            {

                // Output row 0 is the bottom of a Unity texture. Bottom-first files therefore map
                // directly, and top-first files are flipped.
                int srcRow = topDown ? (h - 1 - y) : y;
                int rowOffset = pixelOffset + srcRow * bytesPerRow;

                for (int x = 0; x < w; x++)
                {
                    Color32 c = default(Color32);
                    switch (bpp)
                    {
                        case 32:
                        {
                            int o = rowOffset + x * 4;
                            if (o + 4 > p.Length) break;
                            // Stored byte order is blue, green, red, alpha. Any non-zero alpha
                            // marks the image as carrying its own transparency.
                            c = new Color32(p[o + 2], p[o + 1], p[o], p[o + 3]);
                            if (p[o + 3] != 0) anyAlpha = true;
                            break;
                        }
                        case 24:
                        {
                            int o = rowOffset + x * 3;
                            if (o + 3 > p.Length) break;
                            c = new Color32(p[o + 2], p[o + 1], p[o], 255);
                            break;
                        }
                        case 16:
                        {
                            int o = rowOffset + x * 2;
                            if (o + 2 > p.Length) break;
                            int v = p[o] | (p[o + 1] << 8);

                            // Read as 5 bits per channel with red highest. Each channel is scaled
                            // to 0–255, so 31 becomes 255 and 16 becomes 131.
                            c = new Color32(
                                (byte)(((v >> 10) & 0x1F) * 255 / 31),
                                (byte)(((v >> 5) & 0x1F) * 255 / 31),
                                (byte)((v & 0x1F) * 255 / 31), 255);
                            break;
                        }
                        case 8:
                        {
                            if (palette == null) break;
                            int o = rowOffset + x;
                            if (o >= p.Length) break;
                            int idx = p[o];
                            // An index outside the palette gives transparent black.
                            c = idx < palette.Length ? palette[idx] : default(Color32);
                            break;
                        }
                        case 4:
                        {
                            int o = rowOffset + (x >> 1);
                            if (o >= p.Length) break;
                            // Two pixels per byte; the even x takes the high nibble.
                            int idx = ((x & 1) == 0) ? ((p[o] >> 4) & 0xF) : (p[o] & 0xF);
                            c = (palette != null && idx < palette.Length) ? palette[idx] : default(Color32);
                            break;
                        }
                        case 1:
                        {
                            int o = rowOffset + (x >> 3);
                            if (o >= p.Length) break;
                            // Eight pixels per byte, most significant bit first.
                            int idx = (p[o] >> (7 - (x & 7))) & 1;
                            c = (palette != null && idx < palette.Length) ? palette[idx] : default(Color32);
                            break;
                        }
                        default:
                            break;
                    }
                    out32[y * w + x] = c;
                }
            }

            // The AND mask is applied only when the colours did not already carry alpha. A 32-bit
            // icon with any non-zero alpha keeps its own alpha channel.
            if (andMask && !(bpp == 32 && anyAlpha))
            {
                for (int y = 0; y < h; y++)
                {
                    int srcRow = topDown ? (h - 1 - y) : y;
                    int rowOffset = maskOffset + srcRow * maskRowBytes;
                    for (int x = 0; x < w; x++)
                    {
                        int o = rowOffset + (x >> 3);
                        if (o >= p.Length) break;
                        // A set mask bit makes the pixel fully transparent and keeps its colour.
                        bool transparent = ((p[o] >> (7 - (x & 7))) & 1) != 0;
                        if (transparent)
                        {
                            int idx = y * w + x;
                            out32[idx] = new Color32(out32[idx].r, out32[idx].g, out32[idx].b, 0);
                        }
                    }
                }
            }

            // A fresh texture is sized exactly w×h, filled with the decoded pixels and uploaded.
            tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.SetPixels32(out32);
            tex.Apply();
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Loads an image and multiplies the alpha of its leftmost TitleFadeShare columns by a smooth
    /// 0→1 ramp. If the pixels cannot be read, it returns the unfaded sprite.
    /// </summary>
    private static Sprite LoadLeftFadeImage(string fileName)
    {
        Sprite baked = LoadImageAsset(fileName);
        if (baked == null) return null;

        try
        {
            Texture2D src = baked.texture;
            int w = src.width;
            int h = src.height;
            Color32[] px = src.GetPixels32();

            // At least one column is faded. For example, width 100 gives RoundToInt(42) = 42
            // columns.
            int fadeW = Mathf.Max(1, Mathf.RoundToInt(w * TitleFadeShare));

            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                for (int x = 0; x < fadeW; x++)
                {
                    // u runs from 0 toward 1 across the fade band and never reaches 1, so the last
                    // faded column is nearly opaque. Columns beyond fadeW keep their alpha.
                    float u = (float)x / fadeW;

                    float a = Mathf.SmoothStep(0f, 1f, u);
                    Color32 c = px[row + x];
                    // Fixed-point multiply by the factor scaled to 0..256. For example, u=0.5
                    // gives SmoothStep 0.5 → 128, so alpha 255 becomes (255×128)>>8 = 127.
                    int na = (c.a * Mathf.RoundToInt(a * 256f)) >> 8;
                    px[row + x] = new Color32(c.r, c.g, c.b, (byte)na);
                }
            }

            // The result goes into a new texture, so the sprite LoadImageAsset returned is left
            // unmodified.
            Texture2D masked = new Texture2D(w, h, TextureFormat.RGBA32, false);
            masked.SetPixels32(px);
            masked.Apply();
            masked.wrapMode = TextureWrapMode.Clamp;
            masked.filterMode = FilterMode.Bilinear;
            return Sprite.Create(masked, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
        }
        catch (Exception)
        {
            return baked;
        }
    }

    /// <summary>
    /// Draws a 64×64 filled disc of the given colour, radius 24.32, centred between the middle
    /// pixels, on a transparent background.
    /// </summary>
    private static Sprite CreateColoredIcon(Color32 color)
    {
        Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        Color32[] pixels = new Color32[64 * 64];
        Vector2 center = new Vector2(31.5f, 31.5f);
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                float d = Vector2.Distance(new Vector2(x, y), center);
                pixels[y * 64 + x] = d < 24.32f ? color : new Color32(0, 0, 0, 0);
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply();
        tex.wrapMode = TextureWrapMode.Clamp;
        // 64 pixels per unit, unlike the 100 used elsewhere. The Image scales it to the icon rect
        // anyway.
        return Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f);
    }

    /// <summary>
    /// Creates a centre-anchored child whose (x, y, w, h) is given in top-left reference
    /// coordinates. For RContent (43,225,579,417): x = 43+289.5-512 = -179.5, y = 384-(225+208.5) =
    /// -49.5.
    /// </summary>
    private static RectTransform MakePanel(Transform parent, string name, float x, float y, float w, float h)
    {
        GameObject go = new GameObject(name);
        go.layer = 5;
        RectTransform rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(w, h);
        rt.anchoredPosition = new Vector2(x + w * 0.5f - TitleMessage.RefW * 0.5f, TitleMessage.RefH * 0.5f - (y + h * 0.5f));
        return rt;
    }

    /// <summary>
    /// Like MakePanel, but cx/cy are already offsets from the parent's centre, with y up.
    /// </summary>
    private static RectTransform MakeLocal(Transform parent, string name, float cx, float cy, float w, float h)
    {
        GameObject go = new GameObject(name);
        go.layer = 5;
        RectTransform rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(w, h);
        rt.anchoredPosition = new Vector2(cx, cy);
        return rt;
    }

    /// <summary>
    /// Creates a child with explicit anchors, sizeDelta and position and a centre pivot. Callers
    /// adjust the pivot or offsets afterwards where needed.
    /// </summary>
    private static RectTransform MakeAnchor(Transform parent, string name,
        Vector2 aMin, Vector2 aMax, Vector2 sizeDelta, Vector2 pos)
    {
        GameObject go = new GameObject(name);
        go.layer = 5;
        RectTransform rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = aMin;
        rt.anchorMax = aMax;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = sizeDelta;
        rt.anchoredPosition = pos;
        return rt;
    }

    /// <summary>
    /// Creates a child that fills its parent exactly.
    /// </summary>
    private static RectTransform StretchNew(string name, Transform parent)
    {
        GameObject go = new GameObject(name);
        go.layer = 5;
        RectTransform rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        return rt;
    }

    /// <summary>
    /// Adds a centred, non-clicking Text that fills its parent. Wrapping is on, and vertical
    /// overflow lets long text spill past the panel.
    /// </summary>
    private static Text MakeText(Transform parent, string name, string content, int size, Color color, FontStyle style = FontStyle.Normal)
    {
        GameObject go = new GameObject(name);
        go.layer = 5;
        go.transform.SetParent(parent, false);
        Text t = go.AddComponent<Text>();
        t.text = content;
        t.font = GetFont();
        t.fontSize = size;
        t.fontStyle = style;
        t.color = color;
        t.alignment = TextAnchor.MiddleCenter;
        t.raycastTarget = false;
        t.horizontalOverflow = HorizontalWrapMode.Wrap;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        // Adding a Text creates the RectTransform, which is then stretched to the parent with zero
        // offsets.
        RectTransform trt = t.rectTransform;
        trt.anchorMin = Vector2.zero;
        trt.anchorMax = Vector2.one;
        trt.offsetMin = Vector2.zero;
        trt.offsetMax = Vector2.zero;
        return t;
    }

    /// <summary>
    /// Resolved once by GetFont and shared by every Text in the window.
    /// </summary>
    private static Font s_font;

    /// <summary>
    /// Font chain: the first loaded font whose name contains "Averia", then Unity's built-in
    /// LegacyRuntime.ttf, then the built-in Arial.ttf, and finally a dynamic font built from the OS
    /// Arial. Only the first three results are cached.
    /// </summary>
    private static Font GetFont()
    {
        if (s_font != null) return s_font;

        try
        {
            // FindObjectsOfTypeAll also returns fonts that are loaded but not referenced by the
            // current scene.
            Font[] allFonts = Resources.FindObjectsOfTypeAll<Font>();
            for (int i = 0; i < allFonts.Length; i++)
            {
                Font f = allFonts[i];
                if (f == null) continue;
                if (f.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) < 0) continue;
                s_font = f;
                break;
            }
        }
        catch { }

        if (s_font == null)
        {
            try { s_font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
        }
        if (s_font == null)
        {
            try { s_font = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { }
        }
        return s_font != null ? s_font : Font.CreateDynamicFontFromOSFont("Arial", 14);
    }

    private static void EnsureEventSystem()
    {
        // If an EventSystem already exists it is reused. Otherwise a new one with a standalone
        // input module is created, and it persists across scene loads independently of the canvas.
        if (EventSystem.current != null) return;
        var es = new GameObject("TitleMessageEventSystem");
        es.AddComponent<EventSystem>();
        es.AddComponent<StandaloneInputModule>();
        UnityEngine.Object.DontDestroyOnLoad(es);
    }

    /// <summary>
    /// Depth-first walk that sets the layer on t and on all of its descendants.
    /// </summary>
    private static void SetLayerRecursive(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        for (int i = 0; i < t.childCount; i++)
            SetLayerRecursive(t.GetChild(i), layer);
    }
}
}
