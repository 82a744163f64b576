/*
 * Picks the ESC/POS image command: GS v 0 raster, or ESC * 24-dot columns.
 */
namespace ZentaVia.Models;

public enum EscPosImageMode
{
    RasterGsV0 = 0,
    ColumnEscStar24 = 1
}
