/*
 * Defines small enums and structs that describe a two-color gradient with its direction, and
 * byte-sized blend and raster-operation settings.
 */
using System.Drawing;

internal enum GradientDirection
{
	Horizontal,
	Vertical
}

internal struct GradientColors
{
	public Color Start;

	public Color End;
}

internal enum BlendOperation : byte
{
	SourceOver
}

internal enum AlphaFormat : byte
{
	None
}

internal enum RasterOperation : uint
{
	SourceCopy = 13369376u
}

/// <summary>
/// Each field is a byte, the same underlying type as the BlendOperation and AlphaFormat enums.
/// </summary>
internal struct BlendFunction
{
	public byte BlendOp;

	public byte BlendFlags;

	public byte SourceConstantAlpha;

	public byte AlphaFormat;
}
