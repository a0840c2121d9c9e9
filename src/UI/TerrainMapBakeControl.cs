/*
 * Draws a terrain map: Configure stores the meshes and requests a redraw, then _Draw paints the
 * terrain, the textured details over it and the tinted outlines on top.
 */
using System;
using Godot;
using System.Collections.Generic;
using System.Linq;

namespace ValteBex.UI;

public partial class TerrainMapBakeControl : Control
{
  private IReadOnlyList<(MultiMesh mesh, Texture2D texture)> _details = Array.Empty<(MultiMesh, Texture2D)>();
  private MultiMesh _terrain;
  private Mesh _outlines;

  public override void _Ready()
  {
    // Ignore lets mouse input pass through to the controls beneath.
    MouseFilter = MouseFilterEnum.Ignore;
    QueueRedraw();
  }

  public void Configure(MultiMesh terrain, Mesh outlines, IEnumerable<(MultiMesh, Texture2D)> details)
  {
    _terrain = terrain;
    _outlines = outlines;
    // ToList materializes the sequence once, so every _Draw call enumerates the same list.
    _details = details.ToList();
    QueueRedraw();
  }

  public override void _Draw()
  {
    // Nothing is drawn until Configure has supplied both terrain and outlines.
    if (_terrain == null || _outlines == null) { return; }
    DrawMultimesh(_terrain, null);
    foreach (var (mesh, texture) in _details) { DrawMultimesh(mesh, texture); }
    // Outlines come last so they stay above the details.
    DrawMesh(_outlines, null, modulate: new Color("#455348"));
  }
}
