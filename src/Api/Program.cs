using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
#if WINDOWS
using System.Windows.Forms;
#endif
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
#if WINDOWS
using SystemBrush = System.Drawing.Brush;
using SystemBitmap = System.Drawing.Bitmap;
using SystemColor = System.Drawing.Color;
using SystemGraphics = System.Drawing.Graphics;
using SystemImage = System.Drawing.Image;
using SystemPen = System.Drawing.Pen;
using SystemRectangle = System.Drawing.Rectangle;
using SystemSize = System.Drawing.Size;
#endif

namespace NorviRia.Api;

internal sealed record MultiviewViewportsInput(List<double[]> Rects, double Vw, double Vh);

// SKELETON - being written (issue 4).
internal static class Program
{
    public static Task Main(string[] args) => throw new NotImplementedException();
}
