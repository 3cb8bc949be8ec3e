using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using SystemBrush = System.Drawing.Brush;
using SystemBitmap = System.Drawing.Bitmap;
using SystemColor = System.Drawing.Color;
using SystemGraphics = System.Drawing.Graphics;
using SystemImage = System.Drawing.Image;
using SystemPen = System.Drawing.Pen;
using SystemRectangle = System.Drawing.Rectangle;
using SystemSize = System.Drawing.Size;

namespace NorviRia.Api;

internal sealed record MultiviewViewportsInput(List<double[]> Rects, double Vw, double Vh);
