/*
 * Each test drives a real Studio through reflection. Ready points the output and data folders at a
 * temporary folder, builds the form and readies its WebView2. Command calls the private
 * HandleCommand with one parsed JSON command, and Refused expects that call to fail with a message
 * that starts with the given text. The export tests then check the finished file with ffmpeg and
 * ffprobe, and check that no temporary files are left behind.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace UtaMotion.Tests;

// A real Studio with its WebView2 made ready, fed the JSON that the page sends; no browser starts.
public class StudioTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Static, so every test in the class shares this one folder, and the GUID keeps it apart from
    /// other runs. Leftovers looks in it.
    /// </summary>
    private static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "utamotion-tests-" + Guid.NewGuid().ToString("N"))).FullName;
    private static readonly string Output = Path.Combine(Folder, "out");

    private static async Task<Studio> Ready()
    {
        // Environment variables are process-wide, so after any test calls Ready, every Studio in
        // the run writes to this same Output.
        Environment.SetEnvironmentVariable("UTAMOTION_QA_OUTPUT", Output);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        var studio = new Studio();
        await Get<WebView2>(studio, "web").EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, Folder, null));
        return studio;
    }
    /// <summary>
    /// A misspelled field name makes GetField return null, so the test fails with a
    /// NullReferenceException rather than a clear message.
    /// </summary>
    private static T Get<T>(Studio studio, string field) => (T)typeof(Studio).GetField(field, Private)!.GetValue(studio)!;
    private static Task Command(Studio studio, string json) => (Task)typeof(Studio).GetMethod("HandleCommand", Private)!.Invoke(studio, [JsonDocument.Parse(json).RootElement])!;
    /// <summary>
    /// ThrowsAsync&lt;Exception&gt; checks the exact type. A subclass of Exception, or a
    /// TargetInvocationException from a synchronous throw inside Invoke, fails the test instead of
    /// passing.
    /// </summary>
    private static async Task Refused(Studio studio, string json, string message) => Assert.StartsWith(message, (await Assert.ThrowsAsync<Exception>(() => Command(studio, json))).Message);
    /// <summary>
    /// Temporary files whose names start with .utamotion-, in the test folder or the system temp
    /// folder. The export tests expect none to be left.
    /// </summary>
    private static string[] Leftovers() => Directory.GetFiles(Folder, ".utamotion-*").Concat(Directory.GetFiles(Path.GetTempPath(), ".utamotion-*")).ToArray();
    private static string Run(string program, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Standard output is read to the end before WaitForExit, so a child that fills the pipe
        // cannot block both processes.
        string output = process.StandardOutput.ReadToEnd(); process.WaitForExit();
        Assert.Equal(0, process.ExitCode); return output;
    }
    /// <summary>
    /// A 640×360 export in the cpu encoder, small enough for the trial's 720p limit. The rule tests
    /// derive their bad inputs from it by string replacement.
    /// </summary>
    private const string Begin = "{\"command\":\"begin\",\"name\":\"t\",\"fps\":30,\"width\":640,\"height\":360,\"total\":0.1,\"encoder\":\"cpu\"}";

    [Fact]
    public async Task StartServesThePageAndStaysTrial()
    {
        using var studio = await Ready();
        Assert.Contains("1.19 体験版", studio.Text);
        var serve = typeof(Studio).GetMethod("ServeEmbedded", Private)!;
        foreach (var (path, status, type) in new[] { ("index.html", 200, "text/html"), ("js/main.js", 200, "text/javascript"), ("none.html", 404, "") })
        {
            var e = new CoreWebView2WebResourceRequestedEventArgs { Request = { Uri = "https://utamotion.local/" + path } };
            serve.Invoke(studio, [null, e]);
            Assert.Equal(status, e.Response!.StatusCode);
            // The 404 case expects an empty type, and Contains with an empty string always passes,
            // so only its status is checked.
            Assert.Contains(type, e.Response.Headers);
        }
    }

    [Fact]
    public async Task ActivateRefusesKeysThatDoNotVerify()
    {
        using var studio = await Ready();
        // "00000081" decodes to serial 16777216 and generation 1, so only the signature of 7s is wrong.
        foreach (string key in new[] { "UTM1-00000081" + new string('7', 103), "UTM1-0000U081" + new string('7', 103), "UTM1-00000081" + new string('7', 102) })
            await Refused(studio, "{\"command\":\"activate\",\"key\":\"" + key + "\"}", "ライセンスキーが正しくありません。");
        Assert.Equal(0, Get<int>(studio, "licenseSerial"));
        Assert.False(File.Exists((string)typeof(Studio).GetMethod("LicensePath", Private)!.Invoke(null, null)!));
    }

    [Fact]
    public async Task ExportWritesVideoWithMusic()
    {
        using var studio = await Ready();
        string wav = Path.Combine(Folder, "music.wav");
        Run("ffmpeg", $"-v error -y -f lavfi -i sine=d=1 \"{wav}\"");
        // A chromium that exits at once starts the bridge, so the test writes the shared buffer as the page does.
        Run("ln", $"-sf /bin/true \"{Path.Combine(Folder, "chromium")}\"");
        Environment.SetEnvironmentVariable("PATH", Folder + ":" + Environment.GetEnvironmentVariable("PATH"));
        var web = Get<WebView2>(studio, "web").CoreWebView2;
        web.Navigate("https://utamotion.local/index.html");
        await Command(studio, Begin);
        // 640 × 360 = 230400 pixels of four RGBA bytes each, 921600 bytes in all, with red 200 and
        // full alpha.
        var red = Enumerable.Repeat(new byte[] { 200, 40, 40, 255 }, 640 * 360).SelectMany(b => b).ToArray();
        string frame = Convert.ToBase64String(red);
        for (int i = 0; i < 2; i++) await Command(studio, "{\"command\":\"frame\",\"rgba\":\"" + frame + "\"}");
        // The stub numbers shared buffers from 1 and keeps only what is written to the current
        // read-write buffer with a matching id. So this upload lands only if Studio has posted
        // exactly one such buffer by now.
        new WebClient().UploadData(((HttpListener)typeof(CoreWebView2).GetField("listener", Private)!.GetValue(web)!).Prefixes.First() + "__webview/buffer/1", red);
        await Command(studio, "{\"command\":\"frame\"}");
        await Command(studio, "{\"command\":\"audio\",\"data\":\"" + Convert.ToBase64String(File.ReadAllBytes(wav)) + "\"}");
        await Command(studio, "{\"command\":\"finish\"}");
        using var probe = JsonDocument.Parse(Run("ffprobe", $"-v error -count_frames -show_entries stream=codec_name,width,height,nb_read_frames,duration -of json \"{Output}.mp4\""));
        var streams = probe.RootElement.GetProperty("streams").EnumerateArray().ToArray();
        Assert.Equal(2, streams.Length);
        Assert.Equal("h264", streams[0].GetProperty("codec_name").GetString());
        // Two frames sent inline plus the one read from the shared buffer.
        Assert.Equal("3", streams[0].GetProperty("nb_read_frames").GetString());
        Assert.Equal((640, 360), (streams[0].GetProperty("width").GetInt32(), streams[0].GetProperty("height").GetInt32()));
        Assert.Equal("aac", streams[1].GetProperty("codec_name").GetString());
        // The sine lasts 1 s, but three frames at 30 fps last 0.1 s. So this checks that the audio
        // is cut to the video's length.
        Assert.True(double.Parse(streams[1].GetProperty("duration").GetString()!) <= double.Parse(streams[0].GetProperty("duration").GetString()!));
        // The last frame came through the shared buffer: red, not the blank of a buffer the page could not write.
        string last = Path.Combine(Folder, "last.png");
        // -update 1 keeps overwriting the one image, which ends up holding the last frame.
        Run("ffmpeg", $"-v error -y -i \"{Output}.mp4\" -update 1 \"{last}\"");
        // The frame had red 200, and the range leaves room for the encoder's loss.
        using (var image = new Bitmap(last)) Assert.InRange(image.GetPixel(8, 8).R, 150, 255);
        Assert.Empty(Leftovers());
    }

    [Fact]
    public async Task ExportRulesRefuseWithTheirMessages()
    {
        using var studio = await Ready();
        await Refused(studio, "{\"command\":\"finish\"}", "書き出しが開始されていません");
        await Refused(studio, Begin.Replace("\"fps\":30", "\"fps\":25"), "FPSは24・30・60から選択してください");
        await Refused(studio, Begin.Replace("640", "1"), "動画サイズが正しくありません");
        // 640 occurs only in the width, so these two lines test a width far too small and then one
        // far too large.
        await Refused(studio, Begin.Replace("640", "5000"), "動画サイズが正しくありません");
        await Refused(studio, Begin.Replace("\"width\":640,\"height\":360", "\"width\":1920,\"height\":1080"), "体験版の書き出しは720pまでです。");
        await Refused(studio, Begin.Replace("cpu", "prores"), "MOVの書き出しは製品版の機能です。");
        // Without an encoder "begin" falls back to ProRes, which the trial refuses all the same.
        await Refused(studio, Begin.Replace(",\"encoder\":\"cpu\"", ""), "MOVの書き出しは製品版の機能です。");
        await Refused(studio, Begin.Replace("cpu", "mpeg2"), "エンコーダーが正しくありません");
        await Refused(studio, Begin.Replace("cpu", "nvenc"), "選択したGPUエンコーダーを利用できません。");
        await Command(studio, Begin);
        // "AAAA" is three bytes, nowhere near 921600.
        await Refused(studio, "{\"command\":\"frame\",\"rgba\":\"AAAA\"}", "フレームサイズが一致しません");
        // Cancel ends the export that the frame test left open.
        await Command(studio, "{\"command\":\"cancel\"}");
    }

    [Fact]
    public async Task CancelEndsTheEncoder()
    {
        using var studio = await Ready();
        await Command(studio, Begin);
        int encoder = Get<Process>(studio, "encoder").Id;
        await Command(studio, "{\"command\":\"cancel\"}");
        // GetProcessById throws ArgumentException when no process with that id runs, so this shows
        // the encoder ended.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(encoder));
        Assert.Empty(Leftovers());
    }
}
