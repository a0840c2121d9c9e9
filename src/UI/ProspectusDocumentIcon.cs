// Scripts/UI/ProspectusDocumentIcon.cs
// Flat vector document icon: no bitmap asset needed.

using Godot;

namespace ValteBex.UI;

public partial class ProspectusDocumentIcon : Control
{
	public ProspectusDocumentIcon()
	{
		// Sets a 48 by 62 size floor so the page, text rules and seal fit without overlapping.
		CustomMinimumSize = new Vector2(48f, 62f);
		// Ignore lets mouse input pass through to the controls beneath, so the icon never takes
		// clicks.
		MouseFilter = MouseFilterEnum.Ignore;
	}

	public override void _Draw()
	{
		// Clamping to at least 32 by 42 keeps the fold, rules and seal in place when the control
		// is laid out smaller; a width of 20 still draws as 32, giving right = 27.
		float w = Mathf.Max(32f, Size.X), h = Mathf.Max(42f, Size.Y);
		float fold = 11f;
		float left = 4f;
		float top = 2f;
		float right = w - 5f;
		float bottom = h - 4f;
		Color ink = new Color("#4A3425");
		Color paper = new Color("#E8D7AF");
		Color shade = new Color(0f, 0f, 0f, 0.34f);
		Color rule = new Color("#79664A");

		// The drop shadow is offset 3 right and 4 down, with its top edge slanting to the fold
		// height. It is drawn first so the page covers it.
		DrawColoredPolygon(new Vector2[]
		{
			new Vector2(left + 3f, top + 4f),
			new Vector2(right + 3f, top + fold + 4f),
			new Vector2(right + 3f, bottom + 4f),
			new Vector2(left + 3f, bottom + 4f)
		}, shade);

		Vector2[] pageShape = new Vector2[]
		{
			new Vector2(left, top),
			new Vector2(right - fold, top),
			new Vector2(right, top + fold),
			new Vector2(right, bottom),
			new Vector2(left, bottom)
		};
		DrawColoredPolygon(pageShape, paper);
		// Outlines the page by joining each vertex to the next, with the modulo wrapping the last
		// vertex back to the first.
		for (int i = 0; i < pageShape.Length; ++i)
			DrawLine(pageShape[i], pageShape[(i + 1) % pageShape.Length], ink, 1.7f, true);

		// Folded corner.
		DrawColoredPolygon(new Vector2[]
		{
			new Vector2(right - fold, top),
			new Vector2(right - fold, top + fold),
			new Vector2(right, top + fold)
		}, paper.Darkened(0.12f));
		DrawLine(new Vector2(right - fold, top), new Vector2(right - fold, top + fold), ink, 1.2f, true);
		DrawLine(new Vector2(right - fold, top + fold), new Vector2(right, top + fold), ink, 1.2f, true);

		// These four text rules use different right insets so they read as ragged lines of text.
		DrawLine(new Vector2(left + 7f, top + 17f), new Vector2(right - 7f, top + 17f), rule, 2.2f, true);
		DrawLine(new Vector2(left + 7f, top + 24f), new Vector2(right - 10f, top + 24f), rule, 1.5f, true);
		DrawLine(new Vector2(left + 7f, top + 30f), new Vector2(right - 7f, top + 30f), rule, 1.5f, true);
		DrawLine(new Vector2(left + 7f, top + 36f), new Vector2(right - 15f, top + 36f), rule, 1.5f, true);

		// The seal centre sits 11 in from the right edge and 9 up from the bottom. The two
		// concentric circles give it a rim.
		Vector2 seal = new Vector2(right - 11f, bottom - 9f);
		DrawCircle(seal, 6f, new Color("#9D3F32"));
		DrawCircle(seal, 3.2f, new Color("#C36348"));
	}
}
