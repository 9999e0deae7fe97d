/*
 * Stand-in for Xabe.FFmpeg, whose licence rules it out: only the members RecognitionTaskRunner
 * calls. It runs the real ffprobe for media info and the real ffmpeg for conversions, from the
 * folder given to SetExecutablesPath (name.exe where present, else the bare name).
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace Xabe.FFmpeg;

public enum ParameterPosition { PreInput, PostInput }

public interface IStream
{
    string Path { get; }
    int Index { get; }
}

public interface IVideoStream : IStream
{
    int Width { get; }
    int Height { get; }
}

public interface IMediaInfo
{
    TimeSpan Duration { get; }
    IEnumerable<IVideoStream> VideoStreams { get; }
}

public interface IConversion
{
    IConversion AddStream(IStream stream);
    IConversion SetOutput(string outputPath);
    IConversion AddParameter(string parameter, ParameterPosition position = ParameterPosition.PostInput);
    IConversion SetOverwriteOutput(bool overwrite);
    Task Start(CancellationToken cancellationToken = default);
}

public static class FFmpeg
{
    private static string _ffmpeg = "ffmpeg";
    private static string _ffprobe = "ffprobe";

    public static Conversions Conversions { get; } = new();

    public static void SetExecutablesPath(string directory, string ffmpegExeName = "ffmpeg", string ffprobeExeName = "ffprobe")
    {
        _ffmpeg = Resolve(directory, ffmpegExeName);
        _ffprobe = Resolve(directory, ffprobeExeName);
    }

    private static string Resolve(string directory, string name)
    {
        var exe = Path.Combine(directory, name + ".exe");
        return File.Exists(exe) ? exe : Path.Combine(directory, name);
    }

    internal static string FFmpegPath => _ffmpeg;

    public static async Task<IMediaInfo> GetMediaInfo(string filePath)
    {
        var json = await Run(_ffprobe, new[] { "-v", "error", "-print_format", "json", "-show_format", "-show_streams", filePath }, CancellationToken.None);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        double seconds = 0;
        if (root.TryGetProperty("format", out var format) && format.TryGetProperty("duration", out var d))
            double.TryParse(d.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
        var videos = new List<IVideoStream>();
        if (root.TryGetProperty("streams", out var streams))
        {
            foreach (var s in streams.EnumerateArray())
            {
                if (s.TryGetProperty("codec_type", out var type) && type.GetString() == "video")
                    videos.Add(new VideoStream(filePath, s.GetProperty("index").GetInt32(), s.GetProperty("width").GetInt32(), s.GetProperty("height").GetInt32()));
            }
        }
        return new MediaInfo(TimeSpan.FromSeconds(seconds), videos);
    }

    /// <summary>Runs a program to its end and returns its standard output; a nonzero exit throws with its error output.</summary>
    internal static async Task<string> Run(string program, IEnumerable<string> args, CancellationToken token)
    {
        var psi = new ProcessStartInfo(program) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var proc = Process.Start(psi)!;
        var stdout = proc.StandardOutput.ReadToEndAsync();
        var stderr = proc.StandardError.ReadToEndAsync();
        using (token.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch { } }))
        {
            await proc.WaitForExitAsync(CancellationToken.None);
        }
        token.ThrowIfCancellationRequested();
        // This stub throws InvalidOperationException when the program exits nonzero, where
        // Xabe.FFmpeg throws its own ConversionException.
        if (proc.ExitCode != 0)
            throw new InvalidOperationException($"{Path.GetFileName(program)} exit={proc.ExitCode}\n{await stderr}");
        return await stdout;
    }

    private sealed record VideoStream(string Path, int Index, int Width, int Height) : IVideoStream;

    private sealed record MediaInfo(TimeSpan Duration, IEnumerable<IVideoStream> VideoStreams) : IMediaInfo;
}

public class Conversions
{
    public IConversion New() => new Conversion();
}

internal class Conversion : IConversion
{
    private readonly List<IStream> _streams = new();
    private readonly List<string> _preInput = new();
    private readonly List<string> _postInput = new();
    private string _output = "";
    private bool _overwrite;

    public IConversion AddStream(IStream stream) { _streams.Add(stream); return this; }

    public IConversion SetOutput(string outputPath) { _output = outputPath; return this; }

    public IConversion AddParameter(string parameter, ParameterPosition position = ParameterPosition.PostInput)
    {
        var parts = parameter.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        (position == ParameterPosition.PreInput ? _preInput : _postInput).AddRange(parts);
        return this;
    }

    public IConversion SetOverwriteOutput(bool overwrite) { _overwrite = overwrite; return this; }

    public Task Start(CancellationToken cancellationToken = default)
    {
        var args = new List<string> { _overwrite ? "-y" : "-n", "-v", "error" };
        args.AddRange(_preInput);
        foreach (var path in _streams.Select(s => s.Path).Distinct()) { args.Add("-i"); args.Add(path); }
        foreach (var s in _streams) { args.Add("-map"); args.Add($"{_streams.Select(x => x.Path).Distinct().ToList().IndexOf(s.Path)}:{s.Index}"); }
        args.AddRange(_postInput);
        args.Add(_output);
        return FFmpeg.Run(FFmpeg.FFmpegPath, args, cancellationToken);
    }
}
