/*
 * Tests the window shown on the title screen, driven by the FejdStartup object that TitleScreen
 * creates and steps once. The constructor resets the private once-per-session flag by reflection
 * and clears PlayerPrefs and the recorded opened URLs. Each test then starts from a first showing.
 * Art files are written beside the test assembly through Art, and Dispose deletes them and any art
 * folder left empty. Helpers find the window's parts by object name: across all loaded objects, or
 * inside one named parent when the name repeats, such as each button's Icon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static TrollTamerMod.Tests.GameHost;

namespace TrollTamerMod.Tests;

public class TitleMessageTests : IDisposable
{
    /// <summary>
    /// The PlayerPrefs key the window reads and the hide toggle writes.
    /// </summary>
    private const string HideKey = "RideOnTroll_HideTitleMessage_v1";
    /// <summary>
    /// Full paths of every file Art wrote, deleted in Dispose.
    /// </summary>
    private readonly List<string> m_art = new List<string>();

    public TitleMessageTests()
    {
        NewSession();
        Start();
        PlayerPrefs.DeleteAll();
        Application.OpenedURLs.Clear();
    }

    public void Dispose()
    {
        TitleMessage.Close();
        m_art.ForEach(File.Delete);
        // UI/pic comes before UI, so UI is empty by the time it is checked. A folder is removed
        // only when nothing is left in it.
        foreach (string d in new[] { Path.Combine("UI", "pic"), "pic", "UI" })
        {
            string dir = Path.Combine(AppContext.BaseDirectory, d);
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        }
        PlayerPrefs.DeleteAll();
    }

    /// <summary>
    /// Clears the private static flag that makes the window open only once per session.
    /// </summary>
    private static void NewSession() => AccessTools.Field(typeof(TitleMessage), "s_sessionShown").SetValue(null, false);

    private static void TitleScreen()
    {
        new GameObject("FejdStartup").AddComponent<FejdStartup>();
        EngineLoop.Step(Dt);
    }

    /// <summary>
    /// Without a parent it searches every loaded object, inactive ones included. With one it
    /// searches that parent and everything under it. Single throws on no match or on two or more,
    /// so each lookup also checks the name is unique.
    /// </summary>
    private static GameObject Go(string name, string under = null) =>
        (under == null ? Resources.FindObjectsOfTypeAll<GameObject>()
            : Go(under).GetComponentsInChildren<Transform>().Select(t => t.gameObject)).Single(g => g.name == name);

    private static string Label(string part) => Go(part).GetComponentsInChildren<Text>().Single().text;
    private static void Click(string name) => Go(name).GetComponent<Button>().onClick.Invoke();
    private static Texture2D Tex(string name, string under = null) => Go(name, under).GetComponent<Image>().sprite.texture;
    private static int Count(string prefix) => Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name.StartsWith(prefix));

    /// <summary>
    /// A replaces the alpha. P gives each pixel of a 3 by 2 image its own value: red 40, 140 or 240
    /// by x; green 30 or 180 by y; alpha 255, 205 or 155 by x. Solid is one opaque colour.
    /// </summary>
    private static Color32 A(Color32 c, int a) => new Color32(c.r, c.g, c.b, (byte)a);
    private static Color32 P(int x, int y) => new Color32((byte)(40 + 100 * x), (byte)(30 + 150 * y), 99, (byte)(255 - 50 * x));
    private static Color32 Solid(int x, int y) => new Color32(200, 100, 50, 255);

    private void Art(string file, byte[] data)
    {
        string path = Path.Combine(AppContext.BaseDirectory, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
        m_art.Add(path);
    }

    private static void AssertDisc(string button, Color32 colour)
    {
        Texture2D t = Tex("Icon", button);
        Assert.Equal((64, 64), (t.width, t.height));
        // The fallback icon is 64 by 64. Index 32*64+32 is pixel (32, 32), which carries the
        // colour, and the transparent corner shows the icon is a disc, not a square.
        Assert.Equal(colour, t.GetPixels32()[32 * 64 + 32]);
        Assert.Equal(0, t.GetPixels32()[0].a);
    }

    [Fact]
    public void Title_screen_opens_the_window_once_a_session_and_not_when_hidden()
    {
        TitleScreen();
        Assert.True(TitleMessage.IsOpen);
        TitleMessage.Close();
        TitleScreen();
        Assert.False(TitleMessage.IsOpen);

        NewSession();
        PlayerPrefs.SetInt(HideKey, 1);
        TitleScreen();
        // Setting the key back to 0 in the same session still must not reopen the window after a
        // title screen that was hidden.
        Assert.False(TitleMessage.IsOpen);
        PlayerPrefs.SetInt(HideKey, 0);
        TitleScreen();
        Assert.False(TitleMessage.IsOpen);
    }

    [Theory]
    [InlineData("Russian", "Спасибо", "Страница автора в Discord", "Поддержать автора", "[Esc] — закрыть", "[ ] Больше не показывать")]
    [InlineData("Ukrainian", "Дякуємо", "Сторінка автора в Discord", "Підтримати автора", "[Esc] — закрити", "[ ] Більше не показувати")]
    [InlineData("Spanish", "Gracias", "Página del autor en Discord", "Apoyar al autor", "[Esc] — cerrar", "[ ] No volver a mostrar")]
    [InlineData("German", "Thank you", "Author's Discord page", "Support the author", "[Esc] — close", "[ ] Don't show again")]
    public void Window_text_is_in_the_selected_language(string language, string body, string discord, string kofi, string hint, string toggle)
    {
        Localization.instance.SetLanguage(language);
        TitleScreen();
        // The German row expects the English text. Button labels end with a closing size tag, and
        // the second link button's label is the first one's with one word swapped.
        Assert.StartsWith("\n" + body + " ", Label("Body"));
        Assert.EndsWith(discord + "</size>", Label("Btn_Discord"));
        Assert.EndsWith(discord.Replace("Discord", "Steam") + "</size>", Label("Btn_Steam"));
        Assert.EndsWith(kofi + "</size>", Label("Btn_Ko-fi"));
        Assert.Equal(hint, Label("FooterHint"));
        Assert.Equal(toggle, Label("HideToggle"));
    }

    [Theory]
    [InlineData("Btn_Discord", TitleMessage.DiscordUrl)]
    [InlineData("Btn_Steam", TitleMessage.SteamUrl)]
    [InlineData("Btn_Ko-fi", TitleMessage.KofiUrl)]
    public void Each_button_opens_its_page(string button, string url)
    {
        TitleScreen();
        Click(button);
        // Each click must open exactly its one URL and leave the window open.
        Assert.Equal(new[] { url }, Application.OpenedURLs);
        Assert.True(TitleMessage.IsOpen);
    }

    [Fact]
    public void Hide_toggle_flips_and_saves_the_preference_and_relabels_itself()
    {
        TitleScreen();
        string saved = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");
        Click("HideToggle");
        Assert.Equal(1, PlayerPrefs.GetInt(HideKey));
        // The prefs file on disk must already hold the new value right after the click, not just
        // the in-memory setting.
        Assert.Contains(HideKey + "=1", File.ReadAllText(saved));
        Assert.Equal("[x] Don't show again", Label("HideToggle"));
        Click("HideToggle");
        Assert.Contains(HideKey + "=0", File.ReadAllText(saved));
        Assert.Equal("[ ] Don't show again", Label("HideToggle"));
        Assert.True(TitleMessage.IsOpen);
    }

    [Fact]
    public void Click_outside_and_Esc_close_the_window_and_Show_reopens_it()
    {
        TitleScreen();
        EngineLoop.Step(Dt);
        Assert.True(TitleMessage.IsOpen);
        Click("ClickBlocker");
        Assert.False(TitleMessage.IsOpen);
        Assert.Equal(0, Count("Window"));

        // Calling Show twice must not stack a second window.
        TitleMessage.Show();
        TitleMessage.Show();
        Assert.Equal(1, Count("Window"));
        Input.PressKey(KeyCode.Escape);
        EngineLoop.Step(Dt);
        Assert.False(TitleMessage.IsOpen);
        Assert.Equal(0, Count("Window"));
    }

    [Fact]
    public void Without_art_the_window_draws_frames_and_coloured_discs()
    {
        TitleScreen();
        // With no art files, six frame objects are drawn, and neither the window nor the header
        // picture gets a sprite.
        Assert.Equal(6, Count("Frame_"));
        Assert.Null(Go("Window").GetComponent<Image>().sprite);
        Assert.Null(Go("HeaderPicture").GetComponent<Image>().sprite);
        AssertDisc("Btn_Discord", new Color32(88, 101, 242, 255));
        AssertDisc("Btn_Steam", new Color32(171, 183, 196, 255));
        AssertDisc("Btn_Ko-fi", new Color32(41, 171, 226, 255));
    }

    [Fact]
    public void Art_beside_the_dll_replaces_frames_and_discs_and_the_title_picture_fades_in()
    {
        Art("message.png", Images.Png(3, 2, P));
        Art("title_image.png", Images.Png(10, 2, (x, y) => A(Solid(x, y), 255 - 155 * y)));
        Art("discord-logo.png", Images.Png(1, 1, Solid));
        Art("steam-logo.ico", Images.Ico((1, 1, Images.Png(1, 1, Solid))));
        Art("kofi-symbol.png", Images.Bmp(3, 2, 24, false, P));
        TitleScreen();
        Assert.Equal(0, Count("Frame_"));
        Assert.Equal(Images.Texture(3, 2, P), Tex("Window").GetPixels32());
        Assert.Equal(Solid(0, 0), Tex("Icon", "Btn_Discord").GetPixels32().Single());
        Assert.Equal(Solid(0, 0), Tex("Icon", "Btn_Steam").GetPixels32().Single());
        Assert.Equal(Images.Texture(3, 2, (x, y) => A(P(x, y), 255)), Tex("Icon", "Btn_Ko-fi").GetPixels32());

        Color32[] title = Tex("HeaderPicture").GetPixels32();
        Assert.All(title, c => Assert.Equal(A(Solid(0, 0), c.a), c));
        byte[] low = title.Take(10).Select(c => c.a).ToArray(), high = title.Skip(10).Select(c => c.a).ToArray();
        // The fade runs along each row. Its first pixel is 0 and its last keeps the row's own
        // alpha, 100 in one row and 255 in the other. Pixels in between stay strictly below it and
        // never fall in value along the row.
        Assert.Equal((0, 100, 0, 255), (low[0], low[9], high[0], high[9]));
        Assert.InRange(low[2], 1, 99); // the fade never raises the picture's own alpha
        Assert.InRange(high[2], 1, 254);
        Assert.Equal(high.OrderBy(a => a), high);
    }

    [Fact]
    public void Art_folders_are_searched_pic_then_UI_pic_then_UI_then_the_dll_folder()
    {
        string[] dirs = { "pic", Path.Combine("UI", "pic"), "UI", "" };
        for (int i = 0; i < 4; i++)
            Art(Path.Combine(dirs[i], "message.png"), Images.Png(1, 1, (x, y) => new Color32((byte)i, 0, 0, 255)));
        for (int i = 0; i < 4; i++)
        {
            TitleMessage.Show();
            Assert.Equal(i, Tex("Window").GetPixels32()[0].r);
            TitleMessage.Close();
            // Deleting the file that won this round lets the next folder in order win the next
            // one.
            File.Delete(m_art[i]);
        }
    }

    [Theory]
    [InlineData(0, true)]   // ICO, largest entry a PNG, listed first
    [InlineData(24, true)]  // ICO, largest entry a 24-bit DIB, listed last: its AND mask clears the top-left pixel
    [InlineData(32, true)]  // ICO, 32-bit DIB with alpha: the mask is ignored
    [InlineData(32, false)] // 32-bit top-down BMP file under a .png name
    public void Logo_files_decode_to_their_pixels(int bpp, bool ico)
    {
        byte[] image = bpp == 0 ? Images.Png(3, 2, P) : Images.Bmp(3, 2, bpp, !ico, P, ico ? (x, y) => x + y == 0 : null);
        byte[] dot = Images.Png(1, 1, Solid);
        Art(ico ? "discord-logo.ico" : "discord-logo.png",
            !ico ? image : bpp == 0 ? Images.Ico((3, 2, image), (1, 1, dot)) : Images.Ico((1, 1, dot), (3, 2, image)));
        TitleScreen();
        // A 24-bit DIB has no alpha, so its pixels come out opaque apart from the one the mask
        // clears. The other cases keep P's own alpha.
        Color32[] expected = Images.Texture(3, 2, (x, y) => bpp == 24 ? A(P(x, y), x + y == 0 ? 0 : 255) : P(x, y));
        Assert.Equal(expected, Tex("Icon", "Btn_Discord").GetPixels32());
    }

    [Theory]
    [InlineData("discord-logo.png")] // BMP missing its last byte
    [InlineData("discord-logo.ico")] // ICO whose entry runs past the end
    public void Truncated_logo_gives_the_fallback_disc(string file)
    {
        byte[] full = file.EndsWith(".ico") ? Images.Ico((3, 2, Images.Png(3, 2, P))) : Images.Bmp(3, 2, 24, false, P);
        // Dropping the last byte must make decoding fail, so the fallback disc is shown instead.
        Art(file, full[..^1]);
        TitleScreen();
        AssertDisc("Btn_Discord", new Color32(88, 101, 242, 255));
    }
}
