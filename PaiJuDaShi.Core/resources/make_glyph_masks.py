#!/usr/bin/env python3
"""Writes GlyphMasks.bin: 13 ranks x 16 shapes x 8 little-endian UInt64 words, in Glyph.cs's rank order.
Each shape is one DejaVu face's glyph (Debian's fonts-dejavu-core and -extra), rendered by ImageMagick's
convert, cropped to its ink and reduced to 16 columns x 32 rows; bit r*16+c is set where half the cell is ink."""
import struct, subprocess

RANKS = ["2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K", "A"]
FACES = ["Sans", "Sans-Bold", "Sans-Oblique", "Sans-BoldOblique", "SansCondensed", "SansCondensed-Bold",
         "SansCondensed-Oblique", "SansCondensed-BoldOblique", "Serif", "Serif-Bold", "Serif-Italic",
         "Serif-BoldItalic", "SerifCondensed", "SerifCondensed-Bold", "SansMono", "SansMono-Bold"]


def render(text, face):
    out = subprocess.run(["convert", "-font", f"/usr/share/fonts/truetype/dejavu/DejaVu{face}.ttf", "-pointsize", "96",
                          "label:" + text, "-compress", "none", "pbm:-"], capture_output=True, check=True).stdout.split()
    width, height = int(out[1]), int(out[2])
    bits = [int(v) for v in out[3:]]
    return [bits[y * width:(y + 1) * width] for y in range(height)]


def mask(rows):
    ys = [y for y, row in enumerate(rows) if any(row)]
    xs = [x for x in range(len(rows[0])) if any(row[x] for row in rows)]
    top, left, height, width = ys[0], xs[0], ys[-1] - ys[0] + 1, xs[-1] - xs[0] + 1
    value = 0
    for r in range(32):
        for c in range(16):
            cell = [rows[top + y][left + x] for y in range(r * height // 32, max(r * height // 32 + 1, (r + 1) * height // 32))
                    for x in range(c * width // 16, max(c * width // 16 + 1, (c + 1) * width // 16))]
            if sum(cell) * 2 >= len(cell):
                value |= 1 << (r * 16 + c)
    return struct.pack("<8Q", *((value >> (64 * i)) & (2 ** 64 - 1) for i in range(8)))


with open("GlyphMasks.bin", "wb") as f:
    for rank in RANKS:
        for face in FACES:
            f.write(mask(render(rank, face)))
