using System.Collections.Generic;
using UnityEngine;

namespace TrollBuildingMod;

// Sits on a troll that carries pieces placed on it: keeps the carried
// pieces and the navigator that drives the platform around obstacles.
public class TrollPiecesContainer : MonoBehaviour {
    private readonly List<ZNetView> m_pieces = new();

    public Character TrollCharacter { get; private set; }
    public Rigidbody TrollRigidbody { get; private set; }
    public IReadOnlyList<ZNetView> AttachedPieces => m_pieces;

    // Changes whenever the set of carried pieces changes, so the navigator
    // bakes its footprint again.
    public int PiecesVersion { get; private set; }
    public TrollPlatformNavigator Navigator { get; private set; }

    private void Awake()
    {
        TrollCharacter = GetComponent<Character>();
        TrollRigidbody = GetComponent<Rigidbody>();
        Navigator = new TrollPlatformNavigator(this);
    }

    // Parents a placed piece to the troll keeping its world pose, and tags
    // it as the troll's own.
    public void AttachPiece(ZNetView piece)
    {
        if (piece == null || m_pieces.Contains(piece)) return;
        piece.transform.SetParent(transform, true);
        if (piece.GetComponent<TrollPieceTag>() == null) piece.gameObject.AddComponent<TrollPieceTag>();
        m_pieces.Add(piece);
        PiecesVersion++;
        Navigator.Invalidate();
    }
}
