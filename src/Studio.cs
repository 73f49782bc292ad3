/*
 * Hosts a WebView2 page served from embedded resources and acts as its native back end: the page
 * posts JSON messages, which run on the UI thread and are dispatched by "command" to license
 * activation or to a video export. An export is "begin" (validate size and fps, pick a codec,
 * start ffmpeg reading raw RGBA on stdin, share a frame buffer with the script), then repeated
 * "frame" and optional "audio" messages, then "finish". "finish" waits for ffmpeg, optionally
 * muxes the collected audio in a second ffmpeg run, and moves the temporary file onto the chosen
 * output. The encoder process, shared buffer, audio stream and temporary paths are instance fields
 * shared by these commands, and StopEncoder clears them all on error, cancel or close. Without a
 * valid signed license key the app runs in trial mode, which caps the size, refuses MOV and burns
 * a watermark into the video.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace UtaMotion;

internal static class Program
{
    /// <summary>
    /// WinForms and the common file dialogs need a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new Studio());
    }
}

internal sealed class Studio : Form
{
    /// <summary>
    /// When set, "begin" skips the save dialog and writes to this value plus the codec's extension.
    /// </summary>
    private readonly string? qaOutput;
    private const bool QaProfile = false;
    private readonly WebView2 web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(16, 17, 19) };
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiNTpG4yJjm9mCMmUnEBE9Gt/RQjzBB34f4+lH+qcbdyhh+2PJLzeEFgMyvAr9U8JIVs71BKM1Dvu2Q7OM55IMw==";
    private const byte KeyGeneration = 1;
    /// <summary>
    /// Zero means trial; any non-zero value has passed VerifyKey.
    /// </summary>
    private int licenseSerial;
    private string? watermarkPath;
    private bool Trial => licenseSerial == 0;
    private bool recording;
    private Process? encoder;
    private string? outputPath, temporaryPath, audioPath;
    private FileStream? audioStream;
    /// <summary>
    /// Shared memory of exactly frameBytes bytes, posted to the script in "begin"; the script fills
    /// it before each "frame" message, and its whole content goes to ffmpeg.
    /// </summary>
    private CoreWebView2SharedBuffer? frameBuffer;
    /// <summary>
    /// Reading stderr starts right after launch so ffmpeg cannot stall on a full pipe; "finish"
    /// awaits it for the error text.
    /// </summary>
    private Task<string>? encoderLog;
    private int frameBytes;
    /// <summary>
    /// Passed as -t to the audio mux so the result is cut to this length.
    /// </summary>
    private double totalSeconds;

    /// <summary>
    /// A serial listed here passes the signature check but still yields 0, that is, trial.
    /// </summary>
    private static readonly int[] Revoked = [];

    public Studio()
    {
        // Loaded before the title is set and before Init injects the edition into the page.
        licenseSerial = LoadLicense();
        qaOutput = Environment.GetEnvironmentVariable("UTAMOTION_QA_OUTPUT");
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Text = "UTAMOTION Studio 1.19" + (Trial ? " 体験版" : "") + " — © 2026 Synotro's Studio";
        Width = 1480; Height = 1000; MinimumSize = new Size(960, 720);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(16, 17, 19);
        Controls.Add(web);
        // WebView2 is created only once the window is shown, so the error path in Init can close a
        // live form.
        Shown += async (_, _) => await Init();
        // Asks only while the page has reported recording through a {"recording": ...} message.
        FormClosing += (_, e) =>
        {
            if (recording && MessageBox.Show("書き出し中です。終了すると書き出しが中止されます。終了しますか？",
                "UTAMOTION", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) e.Cancel = true;
        };
    }

    private async Task Init()
    {
        try
        {
            string data = Path.Combine(DataRoot(), "WebView");
            var environment = await CoreWebView2Environment.CreateAsync(null, data, null);
            await web.EnsureCoreWebView2Async(environment);
            // Every request to the virtual host is answered from assembly resources by
            // ServeEmbedded.
            web.CoreWebView2.AddWebResourceRequestedFilter("https://utamotion.local/*", CoreWebView2WebResourceContext.All);
            web.CoreWebView2.WebResourceRequested += ServeEmbedded;
            web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            web.CoreWebView2.NavigationStarting += (_, e) =>
            {
                // Navigation is limited to the virtual host or about:blank, and new windows are
                // swallowed below.
                if (!e.Uri.StartsWith("https://utamotion.local/", StringComparison.OrdinalIgnoreCase) && e.Uri != "about:blank") e.Cancel = true;
            };
            web.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
            web.CoreWebView2.WebMessageReceived += (_, e) =>
            {
                // Messages from any other origin are ignored.
                if (!e.Source.StartsWith("https://utamotion.local/", StringComparison.OrdinalIgnoreCase)) return;
                string message = e.WebMessageAsJson;
                // Defers handling to a later turn of the UI message loop, so the event returns
                // before any await or modal dialog.
                BeginInvoke(async () =>
                {
                    try
                    {
                        using JsonDocument doc = JsonDocument.Parse(message);
                        // A "recording" message only updates the flag used by FormClosing; every
                        // other message must carry a "command".
                        if (doc.RootElement.TryGetProperty("recording", out var flag)) recording = flag.GetBoolean();
                        else await HandleCommand(doc.RootElement);
                    }
                    catch (Exception ex)
                    {
                        // Any failed export command tears down the export state; a failed
                        // activation leaves a running export untouched. Either way the page gets
                        // {error}.
                        if (!message.Contains("\"activate\"")) StopEncoder();
                        Reply(new { error = ex.Message });
                    }
                });
            };
            web.CoreWebView2.DownloadStarting += (_, e) =>
            {
                // The deferral holds the download until the user picks a path; dismissing the
                // dialog cancels it.
                var deferral = e.GetDeferral();
                BeginInvoke(() =>
                {
                    try
                    {
                        string name = Path.GetFileName(e.ResultFilePath);
                        // For example "clip.webm" gives the extension "webm" and a filter matching
                        // only *.webm.
                        string extension = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
                        using var dialog = new SaveFileDialog { FileName = name, Filter = extension.ToUpperInvariant() + " ファイル|*." + extension,
                            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos) };
                        if (dialog.ShowDialog(this) == DialogResult.OK) { e.ResultFilePath = dialog.FileName; e.Handled = true; }
                        else e.Cancel = true;
                    }
                    finally { deferral.Complete(); }
                });
            };
            // Runs before page scripts in every later document, exposing the sorted system font
            // names, the edition and the serial.
            await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.utamotionFonts=" + JsonSerializer.Serialize(System.Drawing.FontFamily.Families.Select(f => f.Name).OrderBy(n => n).ToArray()) + ";window.utamotionEdition=" + JsonSerializer.Serialize(Trial ? "trial" : "full") + ";window.utamotionSerial=" + licenseSerial + ";");
            web.CoreWebView2.Navigate("https://utamotion.local/index.html");
        }
        catch (Exception ex)
        {
            MessageBox.Show("起動できませんでした。Microsoft Edge WebView2 Runtime がインストールされているか確認してください。\n\n" + ex.Message,
                "UTAMOTION", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    private static string DataRoot() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UtaMotion");
    private static string LicensePath() => Path.Combine(DataRoot(), "license.dat");
    /// <summary>
    /// Returns the key's serial, or 0 for any malformed, badly signed, wrong-generation or revoked
    /// key.
    /// </summary>
    private static int VerifyKey(string key)
    {
        // Removes every "UTM1", dash, space and line break after trimming and upper-casing.
        string text = key.Trim().ToUpperInvariant().Replace("UTM1", "").Replace("-", "").Replace(" ", "").Replace("\r", "").Replace("\n", "");
        // Maps look-alike letters to digits so common misreadings decode; any other character
        // outside the alphabet rejects the key.
        text = text.Replace('O', '0').Replace('I', '1').Replace('L', '1');
        const string alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        var bytes = new List<byte>(); int buffer = 0, bits = 0;
        foreach (char ch in text)
        {
            int value = alphabet.IndexOf(ch); if (value < 0) return 0;
            // Each character adds 5 bits; once 8 or more are pending, the top 8 become a byte and
            // only the leftover low bits are kept.
            buffer = (buffer << 5) | value; bits += 5;
            if (bits >= 8) { bytes.Add((byte)((buffer >> (bits - 8)) & 0xFF)); bits -= 8; buffer &= (1 << bits) - 1; }
        }
        // Leftover bits under 8 are dropped, so exactly 111 characters (555 bits) give the 69
        // bytes required: 5 payload bytes and a 64-byte signature.
        if (bytes.Count != 69) return 0;
        var decoded = bytes.ToArray();
        // The signed message is ASCII "UTM1" followed by the five payload bytes.
        var signedData = Encoding.ASCII.GetBytes("UTM1").Concat(decoded.Take(5)).ToArray();
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        // The signature is verified over SHA-256 in the fixed-size r‖s form that VerifyData
        // expects by default; payload byte 4 must equal KeyGeneration.
        if (!ecdsa.VerifyData(signedData, decoded.AsSpan(5, 64), HashAlgorithmName.SHA256) || decoded[4] != KeyGeneration) return 0;
        // The serial is payload bytes 0–3 in machine byte order; a serial of 0 is
        // indistinguishable from failure.
        int serial = BitConverter.ToInt32(decoded, 0); return Revoked.Contains(serial) ? 0 : serial;
    }

    /// <summary>
    /// A valid license.key beside the executable wins; otherwise the per-user DPAPI file is read;
    /// any exception, such as a decryption failure, means trial.
    /// </summary>
    private static int LoadLicense()
    {
        try
        {
            string embedded = Path.Combine(AppContext.BaseDirectory, "license.key");
            if (File.Exists(embedded) && VerifyKey(File.ReadAllText(embedded)) is int embeddedSerial and not 0) return embeddedSerial;
            string path = LicensePath();
            if (!File.Exists(path)) return 0;
            return VerifyKey(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Encoding.ASCII.GetBytes("utamotion"), DataProtectionScope.CurrentUser)));
        }
        catch { return 0; }
    }
    /// <summary>
    /// Stores the raw key text, encrypted for the current Windows user with the same entropy bytes
    /// that LoadLicense uses to decrypt it.
    /// </summary>
    private static void SaveLicense(string key)
    {
        Directory.CreateDirectory(DataRoot());
        File.WriteAllBytes(LicensePath(), ProtectedData.Protect(Encoding.UTF8.GetBytes(key), Encoding.ASCII.GetBytes("utamotion"), DataProtectionScope.CurrentUser));
    }

    private void ServeEmbedded(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        string relative = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
        var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("app/" + relative);
        if (input is null)
        {
            e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
            return;
        }
        // Unknown extensions are served as application/octet-stream.
        string type = Path.GetExtension(relative) switch { ".html" => "text/html; charset=utf-8", ".js" => "text/javascript; charset=utf-8", ".css" => "text/css; charset=utf-8", _ => "application/octet-stream" };
        e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(input, 200, "OK", "Content-Type: " + type);
    }

    /// <summary>
    /// Writes a translucent text PNG to the temp folder, sized from the video height: scale is
    /// height/720, so 1080 gives a 60 px font. The caller deletes the file.
    /// </summary>
    private string MakeWatermark(int height)
    {
        float scale = height / 720f;
        string path = Path.Combine(Path.GetTempPath(), ".utamotion-mark-" + Guid.NewGuid().ToString("N") + ".png");
        using var font = new Font("Yu Gothic UI", 40 * scale, FontStyle.Bold, GraphicsUnit.Pixel);
        using var measure = new Bitmap(1, 1);
        using var graphics = Graphics.FromImage(measure);
        var size = graphics.MeasureString("体験版", font);
        // The measured text plus 16 px of padding leaves room for the text at offset 2 and its
        // shadow at offset 3.
        using var bitmap = new Bitmap((int)size.Width + 16, (int)size.Height + 16, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var draw = Graphics.FromImage(bitmap);
        draw.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        using var shadow = new SolidBrush(Color.FromArgb(55, 0, 0, 0));
        using var white = new SolidBrush(Color.FromArgb(95, 255, 255, 255));
        draw.DrawString("体験版", font, shadow, 3, 3);
        draw.DrawString("体験版", font, white, 2, 2);
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    /// <summary>
    /// Requires CoreWebView2 to be initialized, which Init guarantees before any message arrives.
    /// </summary>
    private void Reply(object data) => web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(data));

    /// <summary>
    /// Uses ffmpeg from the Tools folder beside the executable; arguments are added one by one, so
    /// none need quoting.
    /// </summary>
    private ProcessStartInfo FfmpegInfo(IEnumerable<string> args)
    {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Tools", "ffmpeg.exe"))
        {
            CreateNoWindow = true, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true
        };
        foreach (string argument in args) info.ArgumentList.Add(argument);
        return info;
    }

    /// <summary>
    /// A missing or null "encoder" counts as ProRes, which trial mode refuses.
    /// </summary>
    private static bool RequestedProRes(JsonElement data) => (data.TryGetProperty("encoder", out var value) ? value.GetString() ?? "prores" : "prores") == "prores";

    /// <summary>
    /// Missing properties throw, and the message handler turns the exception into an {error} reply.
    /// An unknown command gets no reply.
    /// </summary>
    private async Task HandleCommand(JsonElement data)
    {
        string command = data.GetProperty("command").GetString() ?? "";
        switch (command)
        {
            case "activate":
                string key = data.GetProperty("key").GetString() ?? "";
                int serial = VerifyKey(key);
                if (serial == 0) throw new Exception("ライセンスキーが正しくありません。コピーした内容をご確認ください。");
                SaveLicense(key);
                licenseSerial = serial;
                await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    "window.utamotionEdition=\"full\";window.utamotionSerial=" + serial + ";");
                Reply(new { ok = true, serial });
                break;
            case "begin":
                {
                    int fps = data.GetProperty("fps").GetInt32();
                    if (fps is not (24 or 30 or 60)) throw new Exception("FPSは24・30・60から選択してください");
                    int width = data.GetProperty("width").GetInt32();
                    int height = data.GetProperty("height").GetInt32();
                    if (width < 2 || height < 2 || width > 4096 || height > 4096) throw new Exception("動画サイズが正しくありません");
                    if (Trial && Math.Max(width, height) > 1280) throw new Exception("体験版の書き出しは720pまでです。製品版では1080p・4Kも書き出せます。");
                    if (Trial && RequestedProRes(data)) throw new Exception("MOVの書き出しは製品版の機能です。");
                    // Checked arithmetic makes an overflowing product throw; with both sides at
                    // most 4096 the largest value is 67,108,864.
                    frameBytes = checked(width * height * 4);
                    totalSeconds = data.GetProperty("total").GetDouble();
                    string encoderChoice = data.TryGetProperty("encoder", out var encoderValue) ? encoderValue.GetString() ?? "prores" : "prores";
                    // Probing runs before StopEncoder, so a failed choice leaves a previous
                    // export's state alone.
                    string codec = await SelectEncoder(encoderChoice);
                    bool alpha = data.TryGetProperty("alpha", out var alphaValue) && alphaValue.GetBoolean();
                    // Clears any earlier export before the new paths, process and buffer are
                    // assigned.
                    StopEncoder();
                    string extension = codec == "prores_ks" ? ".mov" : ".mp4";
                    string suffix = data.TryGetProperty("suffix", out var suffixValue) ? suffixValue.GetString() ?? "" : "";
                    // Path.GetFileName strips any folder part from the page-supplied name.
                    string fileName = Path.GetFileName(data.GetProperty("name").GetString() ?? "utamotion") + suffix + extension;
                    if (qaOutput is not null) outputPath = qaOutput + extension;
                    else
                    {
                        using var dialog = new SaveFileDialog { FileName = fileName, Filter = codec == "prores_ks" ? "MOV 動画|*.mov" : "MP4 動画|*.mp4", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos) };
                        // The encoder has already been stopped here, so a cancelled dialog leaves
                        // nothing running.
                        if (dialog.ShowDialog(this) != DialogResult.OK) { Reply(new { cancelled = true }); return; }
                        outputPath = dialog.FileName;
                    }
                    // A hidden-style name in the output's own folder, so the final File.Move stays
                    // on the same volume.
                    temporaryPath = Path.Combine(Path.GetDirectoryName(outputPath)!, ".utamotion-" + Guid.NewGuid().ToString("N") + extension);
                    string pixelFormat = codec == "prores_ks" ? "yuva444p10le" : "yuv420p";
                    var args = new List<string> { "-hide_banner", "-loglevel", "error", "-y", "-f", "rawvideo", "-pixel_format", "rgba", "-video_size", $"{width}x{height}", "-framerate", fps.ToString(System.Globalization.CultureInfo.InvariantCulture), "-i", "pipe:0" };
                    // Converts to BT.709 limited range: 10-bit 4:4:4 with alpha for ProRes, 8-bit
                    // 4:2:0 for H.264.
                    string filter = "scale=out_color_matrix=bt709:out_range=tv:flags=bicubic+accurate_rnd,format=" + pixelFormat;
                    if (Trial)
                    {
                        watermarkPath = MakeWatermark(height);
                        // Trial mode overlays the watermark centered before the colour conversion.
                        args.AddRange(["-i", watermarkPath, "-filter_complex", "[0:v][1:v]overlay=(W-w)/2:(H-h)/2," + filter]);
                    }
                    else args.AddRange(["-vf", filter]);
                    // Audio is excluded here (-an) and added later by the mux; the comment tag
                    // records the serial, which is 0 in trial.
                    args.AddRange(["-metadata", "encoder_app=UTAMOTION Studio", "-metadata", $"comment=Made with UTAMOTION Studio #{licenseSerial}", "-an", "-colorspace", "bt709", "-color_primaries", "bt709", "-color_trc", "bt709", "-color_range", "tv", "-c:v", codec]);
                    if (codec == "prores_ks") args.AddRange(["-profile:v", "4", "-alpha_bits", "16", "-threads", "4"]);
                    else
                    {
                        // Bitrate is pixels × fps / 8,000,000, rounded up and clamped to 8–80
                        // Mbit/s: 1920×1080×60 gives 15.552, so 16M; 1280×720×30 gives 4, raised
                        // to 8M.
                        int bitrate = Math.Clamp((int)Math.Ceiling(width * height * fps / 8_000_000.0), 8, 80);
                        string rate = bitrate.ToString(System.Globalization.CultureInfo.InvariantCulture) + "M";
                        args.AddRange(["-movflags", "+faststart", "-b:v", rate]);
                        if (codec == "h264_mf") args.AddRange(["-rate_control", "quality", "-quality", "85", "-hw_encoding", "0"]);
                        if (codec == "h264_nvenc") args.AddRange(["-preset", "p4"]);
                    }
                    args.Add(temporaryPath);
                    encoder = Process.Start(FfmpegInfo(args)) ?? throw new Exception("動画エンコーダーを起動できません");
                    encoderLog = encoder.StandardError.ReadToEndAsync();
                    audioPath = null;
                    // The page writes each frame into this buffer before sending "frame".
                    frameBuffer = web.CoreWebView2.Environment.CreateSharedBuffer((ulong)frameBytes);
                    web.CoreWebView2.PostSharedBufferToScript(frameBuffer, CoreWebView2SharedBufferAccess.ReadWrite, "{}");
                    Reply(new { ok = true, encoder = codec });
                    break;
                }
            case "frame":
                if (encoder is null || encoder.HasExited) throw new Exception("動画エンコーダーが終了しました");
                // The base64 "rgba" form is length-checked; the shared-buffer form always copies
                // the full buffer.
                if (data.TryGetProperty("rgba", out var oldFrame))
                {
                    var bytes = Convert.FromBase64String(oldFrame.GetString()!);
                    if (bytes.Length != frameBytes) throw new Exception("フレームサイズが一致しません");
                    await encoder.StandardInput.BaseStream.WriteAsync(bytes);
                }
                else
                {
                    using Stream frame = frameBuffer!.OpenStream();
                    await frame.CopyToAsync(encoder.StandardInput.BaseStream);
                }
                Reply(new { ok = true });
                break;
            case "audio":
                // Created on the first chunk, with later chunks appended in arrival order. The
                // file has no extension, so the mux relies on ffmpeg detecting its format from
                // content.
                audioStream ??= File.Create(audioPath = Path.Combine(Path.GetTempPath(), ".utamotion-audio-" + Guid.NewGuid().ToString("N")));
                await audioStream.WriteAsync(Convert.FromBase64String(data.GetProperty("data").GetString()!));
                Reply(new { ok = true });
                break;
            case "finish":
                if (encoder is null) throw new Exception("書き出しが開始されていません");
                // Closing stdin marks the end of the frame stream, letting ffmpeg finalize the
                // file.
                encoder.StandardInput.Close();
                await encoder.WaitForExitAsync();
                string log = encoderLog is null ? "" : await encoderLog;
                // On failure the handler calls StopEncoder, which deletes the temporary video and
                // audio.
                if (encoder.ExitCode != 0) throw new Exception("エンコードに失敗しました：" + log);
                encoder.Dispose(); encoder = null; ReleaseBuffer();
                if (audioStream is not null)
                {
                    await audioStream.DisposeAsync(); audioStream = null;
                    // For example ".utamotion-<guid>.mov" becomes ".utamotion-<guid>.mov.mux.mov".
                    string muxed = temporaryPath! + ".mux" + Path.GetExtension(temporaryPath!);
                    // MOV gets 16-bit PCM; MP4 gets 256 kbit/s AAC with faststart.
                    string audioCodec = temporaryPath!.EndsWith(".mov") ? "pcm_s16le" : "aac";
                    var mix = new List<string> { "-hide_banner", "-loglevel", "error", "-y", "-i", temporaryPath!, "-i", audioPath!, "-map", "0:v:0", "-map", "1:a:0", "-c:v", "copy", "-c:a", audioCodec };
                    if (audioCodec == "aac") mix.AddRange(["-b:a", "256k", "-movflags", "+faststart"]);
                    // Copies the first video stream unchanged and cuts to totalSeconds, written
                    // with up to three decimals, so 12.5 becomes "12.5".
                    mix.AddRange(["-t", totalSeconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), muxed]);
                    using var mux = Process.Start(FfmpegInfo(mix))!;
                    mux.StandardInput.Close(); var muxLog = mux.StandardError.ReadToEndAsync(); await mux.WaitForExitAsync();
                    // Only the partial mux output is removed here; the handler's StopEncoder
                    // cleans up the rest.
                    if (mux.ExitCode != 0) { TryDelete(muxed); throw new Exception("音楽の合成に失敗しました：" + await muxLog); }
                    File.Delete(temporaryPath!); temporaryPath = muxed; TryDelete(audioPath); audioPath = null;
                }
                // Overwrites any existing file at the chosen path.
                File.Move(temporaryPath!, outputPath!, true); temporaryPath = null; TryDelete(watermarkPath); watermarkPath = null;
                Reply(new { ok = true, path = outputPath });
                break;
            case "cancel":
                StopEncoder();
                Reply(new { ok = true });
                break;
        }
    }

    /// <summary>
    /// "prores" and "cpu" map directly; other choices probe each candidate with a one-frame
    /// 1280×720 encode to a null output. The first to exit with code 0 within 4 seconds wins, and
    /// timeouts or launch errors move on to the next candidate.
    /// </summary>
    private async Task<string> SelectEncoder(string requested)
    {
        if (requested == "prores") return "prores_ks";
        if (requested == "cpu") return "h264_mf";
        // "auto" tries NVENC, AMF, QSV, then Media Foundation; unknown names throw.
        string[] candidates = requested switch { "auto" => ["h264_nvenc", "h264_amf", "h264_qsv", "h264_mf"],
            "nvenc" => ["h264_nvenc"], "amf" => ["h264_amf"], "qsv" => ["h264_qsv"], _ => throw new Exception("エンコーダーが正しくありません") };
        foreach (string candidate in candidates)
        {
            try
            {
                using var probe = Process.Start(FfmpegInfo([
                    "-v", "error", "-f", "lavfi", "-i", "color=s=1280x720:r=60", "-frames:v", "1",
                    "-c:v", candidate, "-pix_fmt", "yuv420p", "-f", "null", "-"]))!;
                probe.StandardInput.Close(); var errors = probe.StandardError.ReadToEndAsync();
                using var timeout = new CancellationTokenSource(4000);
                try { await probe.WaitForExitAsync(timeout.Token); }
                catch (OperationCanceledException) { probe.Kill(entireProcessTree: true); await probe.WaitForExitAsync(); continue; }
                await errors; if (probe.ExitCode == 0) return candidate;
            }
            catch { }
        }
        throw new Exception("選択したGPUエンコーダーを利用できません。自動またはCPUを選んでください。");
    }

    private void ReleaseBuffer()
    {
        frameBuffer?.Dispose(); frameBuffer = null;
    }
    private static void TryDelete(string? path) { try { if (path is not null && File.Exists(path)) File.Delete(path); } catch { } }
    /// <summary>
    /// Safe to call repeatedly: each step is guarded so one failure cannot block later cleanup, and
    /// outputPath is never touched.
    /// </summary>
    private void StopEncoder()
    {
        try { if (encoder is not null) { if (!encoder.HasExited) encoder.Kill(entireProcessTree: true); encoder.WaitForExit(); encoder.Dispose(); } } catch { }
        encoder = null; ReleaseBuffer();
        try { audioStream?.Dispose(); } catch { } audioStream = null; TryDelete(audioPath); audioPath = null;
        TryDelete(temporaryPath); temporaryPath = null; TryDelete(watermarkPath); watermarkPath = null;
    }
    /// <summary>
    /// Closing the window stops any export and deletes its temporary files.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { StopEncoder(); base.OnFormClosed(e); }
}
