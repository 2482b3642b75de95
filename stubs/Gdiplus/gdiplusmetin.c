/*
 * Workaround for two libgdiplus faults, not part of the product. Under Mono, libgdiplus (6.1, Pango text)
 * honours Graphics.PageUnit for the points of lines, rectangles and fills, but not for text nor for the
 * width of pens: both stay in cairo units (device pixels; points on a PostScript printer page). With
 * PageUnit = Millimeter, DrawString at a point lands at that many pixels, DrawString into a rectangle
 * clips it all away, MeasureString answers in pixels, and a 20 mm pen draws a line 20 pixels wide.
 * On Windows GDI+ does all this itself; nothing here is used there.
 *
 * Mono loads this library in place of libgdiplus (the gdiplus dllmaps of gdiplus.config, see
 * Gdiplus.targets); it needs the real libgdiplus.so.0, so every other Gdip* call goes on to it.
 * GdipDrawString and GdipMeasureString: when the page unit is not the cairo unit, the layout rectangle
 * is converted to cairo units, the page unit is set to UnitCairoPoint for the call (the world transform
 * already holds its translation in cairo units), the font is sized as GDI+ sizes it on that page, and
 * the page unit is put back; measurements come back in page units.
 * GdipAddPathString: see there.
 * GdipDrawLine(I), GdipDrawLines, GdipDrawRectangle(I), GdipDrawEllipseI, GdipDrawPolygon, GdipDrawPath,
 * GdipDrawArc, GdipDrawPie: the pen's width is converted from page units to cairo units for the call and
 * put back after it (see kalem).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <math.h>

typedef int GpStatus;
typedef struct { float X, Y, Width, Height; } RectF;
enum { UnitWorld, UnitDisplay, UnitPixel, UnitPoint, UnitInch, UnitDocument, UnitMillimeter, UnitCairoPoint };

GpStatus GdipGetPageUnit (void *g, int *unit);
GpStatus GdipSetPageUnit (void *g, int unit);
GpStatus GdipGetDpiX (void *g, float *dpi);
GpStatus GdipGetDpiY (void *g, float *dpi);
GpStatus GdipGetFontHeight (const void *font, const void *g, float *height);
GpStatus GdipGetFamily (void *font, void **family);
GpStatus GdipGetFontSize (void *font, float *size);
GpStatus GdipGetFontStyle (void *font, int *style);
GpStatus GdipGetFontUnit (void *font, int *unit);
GpStatus GdipCreateFont (const void *family, float emSize, int style, int unit, void **font);
GpStatus GdipDeleteFont (void *font);
GpStatus GdipDeleteFontFamily (void *family);
GpStatus GdipCreatePath (int fillMode, void **path);
GpStatus GdipAddPathPath (void *path, const void *adding, int connect);
GpStatus GdipTransformPath (void *path, void *matrix);
GpStatus GdipDeletePath (void *path);
GpStatus GdipCreateMatrix2 (float m11, float m12, float m21, float m22, float dx, float dy, void **matrix);
GpStatus GdipDeleteMatrix (void *matrix);
GpStatus GdipGetGenericFontFamilySansSerif (void **family);
GpStatus GdipGetPenWidth (void *pen, float *width);
GpStatus GdipSetPenWidth (void *pen, float width);

/* What the call must be given instead: the page unit to put back, the cairo units per page unit
   (sx, sy) and the font to lay out with (*font itself, or a resized copy that son() deletes). */
typedef struct { int birim; float sx, sy; void *font, *kopya; } Durum;

static float
yukseklik (void *g, const void *font, int birim)
{
	float h = 0;
	GdipSetPageUnit (g, birim);
	GdipGetFontHeight (font, g, &h);
	return h;
}

/* libgdiplus tells a PostScript (printer) page from a bitmap or screen only through its unit
   conversions, which GdipGetFontHeight shows: 1/100 inch per Display unit, 72 cairo units per inch.
   The page unit is left at birim. */
static int
postscript (void *g, const void *font, int birim)
{
	float hi = yukseklik (g, font, UnitInch);
	int ps = hi > 0 && fabsf (yukseklik (g, font, UnitDisplay) / hi - 100) < 0.01f
		&& fabsf (yukseklik (g, font, UnitCairoPoint) / hi - 72) < 0.01f;
	GdipSetPageUnit (g, birim);
	return ps;
}

/* Cairo units per page unit, as libgdiplus converts a figure's points: inches per page unit (Pixel and
   World one dot of the page's dpi; Display one dot too, or 1/100 inch on a printer page) times cairo units
   per inch (the dpi, or 72 on a printer page). font: any font, for postscript(); *cpy: cairo units per
   inch vertically. */
static void
olcek (void *g, const void *font, int birim, float *sx, float *sy, float *cpy)
{
	float dx = 96, dy = 96, inc, cpx;
	int ps;
	GdipGetDpiX (g, &dx);
	GdipGetDpiY (g, &dy);
	ps = postscript (g, font, birim);
	cpx = ps ? 72 : dx;
	*cpy = ps ? 72 : dy;
	switch (birim) {
	case UnitDisplay: inc = ps ? 1 / 100.0f : 0; break;
	case UnitPoint: inc = 1 / 72.0f; break;
	case UnitInch: inc = 1; break;
	case UnitDocument: inc = 1 / 300.0f; break;
	case UnitMillimeter: inc = 1 / 25.4f; break;
	default: inc = 0; break; /* World, Pixel: one device pixel */
	}
	*sx = inc ? inc * cpx : cpx / dx;
	*sy = inc ? inc * *cpy : *cpy / dy;
}

/* 0 when nothing needs mending (page unit already the cairo unit). */
static int
bas (void *g, const void *font, Durum *d)
{
	float cpy, boy = 0;
	int fb = UnitPoint, stil = 0;
	void *aile = 0;

	d->kopya = 0;
	d->font = (void *) font;
	if (!g || !font || GdipGetPageUnit (g, &d->birim) != 0 || d->birim == UnitCairoPoint)
		return 0;
	olcek (g, font, d->birim, &d->sx, &d->sy, &cpy);
	if (fabsf (d->sx - 1) < 1e-4f && fabsf (d->sy - 1) < 1e-4f)
		return 0;

	/* libgdiplus gives Pango the size in points at 96 dpi, i.e. size/72*96 cairo units; GDI+ draws
	   it size/72 inch high on the page (a World-unit font: size page units). */
	GdipGetFontUnit ((void *) font, &fb);
	float oran = fb == UnitWorld ? d->sy : cpy / 96.0f;
	if (fabsf (oran - 1) > 1e-3f && GdipGetFamily ((void *) font, &aile) == 0) {
		GdipGetFontSize ((void *) font, &boy);
		GdipGetFontStyle ((void *) font, &stil);
		if (GdipCreateFont (aile, boy * oran, stil, fb, &d->kopya) == 0)
			d->font = d->kopya;
		GdipDeleteFontFamily (aile);
	}
	GdipSetPageUnit (g, UnitCairoPoint);
	return 1;
}

static void
son (void *g, Durum *d)
{
	GdipSetPageUnit (g, d->birim);
	if (d->kopya)
		GdipDeleteFont (d->kopya);
}

static void *
gercek (const char *ad)
{
	return dlsym (RTLD_NEXT, ad);
}

GpStatus
GdipDrawString (void *g, const unsigned short *s, int n, const void *font, const RectF *r, const void *fmt, const void *brush)
{
	static GpStatus (*asil) (void *, const unsigned short *, int, const void *, const RectF *, const void *, const void *);
	Durum d;
	GpStatus st;
	if (!asil)
		asil = gercek ("GdipDrawString");
	if (!r || !bas (g, font, &d))
		return asil (g, s, n, font, r, fmt, brush);
	RectF c = { r->X * d.sx, r->Y * d.sy, r->Width * d.sx, r->Height * d.sy };
	st = asil (g, s, n, d.font, &c, fmt, brush);
	son (g, &d);
	return st;
}

GpStatus
GdipMeasureString (void *g, const unsigned short *s, int n, const void *font, const RectF *r, const void *fmt,
	RectF *kutu, int *sigan, int *satir)
{
	static GpStatus (*asil) (void *, const unsigned short *, int, const void *, const RectF *, const void *, RectF *, int *, int *);
	Durum d;
	GpStatus st;
	if (!asil)
		asil = gercek ("GdipMeasureString");
	if (!r || !kutu || !bas (g, font, &d))
		return asil (g, s, n, font, r, fmt, kutu, sigan, satir);
	RectF c = { r->X * d.sx, r->Y * d.sy, r->Width * d.sx, r->Height * d.sy };
	st = asil (g, s, n, d.font, &c, fmt, kutu, sigan, satir);
	son (g, &d);
	kutu->X /= d.sx;
	kutu->Y /= d.sy;
	kutu->Width /= d.sx;
	kutu->Height /= d.sy;
	return st;
}

/* GraphicsPath.AddString: libgdiplus lays the glyphs out at emSize pixels with hinted (whole-unit)
   advances, so at the small sizes of a mm page (a barcode's digits, 2-3 units) the letters overlap
   or spread. The string is laid out 1000 units high in a path of its own, scaled back down and added. */
GpStatus
GdipAddPathString (void *path, const unsigned short *s, int n, const void *aile, int stil, float em, const RectF *r, const void *fmt)
{
	static GpStatus (*asil) (void *, const unsigned short *, int, const void *, int, float, const RectF *, const void *);
	void *gecici = 0, *m = 0;
	GpStatus st;
	if (!asil)
		asil = gercek ("GdipAddPathString");
	if (!path || !r || !(em > 0) || em >= 1000 || GdipCreatePath (0, &gecici) != 0)
		return asil (path, s, n, aile, stil, em, r, fmt);
	float k = 1000 / em;
	RectF c = { r->X * k, r->Y * k, r->Width * k, r->Height * k };
	st = asil (gecici, s, n, aile, stil, em * k, &c, fmt);
	if (st == 0 && (st = GdipCreateMatrix2 (1 / k, 0, 0, 1 / k, 0, 0, &m)) == 0) {
		GdipTransformPath (gecici, m);
		st = GdipAddPathPath (path, gecici, 0);
		GdipDeleteMatrix (m);
	}
	GdipDeletePath (gecici);
	return st;
}

/* Pens: libgdiplus converts a figure's points from the page unit to cairo units but strokes it with the
   pen's width as it is, in cairo units: on a Millimeter page a 20 mm pen came out 20 pixels wide (20 points
   on a printer page). GDI+ takes the width in page units, as the points: for the call the width is
   multiplied by the same cairo units per page unit (olcek). The world transform needs nothing: cairo
   applies it to width and points alike. A width <= 0 (a one-pixel line) stays.
   0 when nothing was changed, else 1 with the width to put back in *eski. */
static int
kalem (void *g, void *pen, float *eski)
{
	static void *yoklama; /* any font, for postscript() */
	void *aile;
	float sx, sy, cpy, k;
	int birim;
	if (!g || !pen || GdipGetPageUnit (g, &birim) != 0 || birim == UnitCairoPoint
		|| GdipGetPenWidth (pen, eski) != 0 || !(*eski > 0))
		return 0;
	if (!yoklama && GdipGetGenericFontFamilySansSerif (&aile) == 0)
		GdipCreateFont (aile, 10, 0, UnitPoint, &yoklama);
	olcek (g, yoklama, birim, &sx, &sy, &cpy);
	k = (sx + sy) / 2;
	return fabsf (k - 1) > 1e-4f && GdipSetPenWidth (pen, *eski * k) == 0;
}

/* libgdiplus calls its own entry points through the loader (GdipDrawLineI goes on to GdipDrawLine, that to
   GdipDrawLines), and those calls come here too: only the outermost one on a thread resizes the pen. */
static __thread int icinde;

#define KALEMLE(ad, imza, arg) \
GpStatus ad imza \
{ \
	static GpStatus (*asil) imza; \
	float eski; \
	GpStatus st; \
	int degisti; \
	if (!asil) \
		asil = gercek (#ad); \
	degisti = !icinde && kalem (g, pen, &eski); \
	icinde++; \
	st = asil arg; \
	icinde--; \
	if (degisti) \
		GdipSetPenWidth (pen, eski); \
	return st; \
}

/* The pen calls of Mono's System.Drawing that the program's Draw* calls come to. */
KALEMLE (GdipDrawLine, (void *g, void *pen, float x1, float y1, float x2, float y2), (g, pen, x1, y1, x2, y2))
KALEMLE (GdipDrawLineI, (void *g, void *pen, int x1, int y1, int x2, int y2), (g, pen, x1, y1, x2, y2))
KALEMLE (GdipDrawLines, (void *g, void *pen, const void *p, int n), (g, pen, p, n))
KALEMLE (GdipDrawRectangle, (void *g, void *pen, float x, float y, float w, float h), (g, pen, x, y, w, h))
KALEMLE (GdipDrawRectangleI, (void *g, void *pen, int x, int y, int w, int h), (g, pen, x, y, w, h))
KALEMLE (GdipDrawEllipseI, (void *g, void *pen, int x, int y, int w, int h), (g, pen, x, y, w, h))
KALEMLE (GdipDrawPolygon, (void *g, void *pen, const void *p, int n), (g, pen, p, n))
KALEMLE (GdipDrawPath, (void *g, void *pen, void *path), (g, pen, path))
KALEMLE (GdipDrawArc, (void *g, void *pen, float x, float y, float w, float h, float a, float b), (g, pen, x, y, w, h, a, b))
KALEMLE (GdipDrawPie, (void *g, void *pen, float x, float y, float w, float h, float a, float b), (g, pen, x, y, w, h, a, b))
