/*
 * Stand-in for PaddleOCRSharp, which is not served here: only the members OcrEngine calls. The
 * engine loads the ONNX models from the folders the config names (a '\' in a path is accepted) and
 * hands recognition to RapidOcrNet.
 */
using System.Drawing;
using System.Drawing.Imaging;
using RapidOcrNet;
using SkiaSharp;

namespace PaddleOCRSharp;

public class OCRModelConfig
{
    public string det_infer = "";
    public string cls_infer = "";
    public string rec_infer = "";
}

public class OCRParameter
{
    public bool use_angle_cls;
    public bool det = true;
    public bool rec = true;
    public bool cls;
}

public struct OCRPoint
{
    public int X { get; set; }
    public int Y { get; set; }
}

public class TextBlock
{
    public List<OCRPoint> BoxPoints { get; set; } = new();
    public string Text { get; set; } = "";
    public float Score { get; set; }
}

public class OCRResult
{
    public List<TextBlock> TextBlocks { get; set; } = new();
}

public class PaddleOCREngine : IDisposable
{
    private const string ModelFile = "inference.pdiparams";
    private const string KeysFile = "ppocr_keys.txt";
    private readonly RapidOcr _ocr = new();
    private readonly RapidOcrOptions _options;

    public PaddleOCREngine(OCRModelConfig config, OCRParameter parameter)
    {
        string det = Dir(config.det_infer), rec = Dir(config.rec_infer), cls = Dir(config.cls_infer);
        _ocr.InitModels(Path.Combine(det, ModelFile), Path.Combine(cls, ModelFile), Path.Combine(rec, ModelFile), Path.Combine(rec, KeysFile), 0);
        _options = RapidOcrOptions.Default with { DoAngle = parameter.use_angle_cls && parameter.cls, Padding = 0 };
    }

    private static string Dir(string path) => path.Replace('\\', Path.DirectorySeparatorChar);

    public OCRResult DetectText(Bitmap image)
    {
        using var ms = new MemoryStream();
        image.Save(ms, ImageFormat.Png);
        ms.Position = 0;
        using var bitmap = SKBitmap.Decode(ms);
        var found = _ocr.Detect(bitmap, _options, CancellationToken.None);
        var result = new OCRResult();
        foreach (var block in found.TextBlocks ?? Array.Empty<RapidOcrNet.TextBlock>())
        {
            result.TextBlocks.Add(new TextBlock
            {
                Text = block.Text ?? "",
                Score = block.CharScores is { Length: > 0 } scores ? scores.Average() : block.BoxScore,
                BoxPoints = block.BoxPoints.Select(p => new OCRPoint { X = p.X, Y = p.Y }).ToList(),
            });
        }
        return result;
    }

    public void Dispose() => _ocr.Dispose();
}
