/*
 * Runs the screenshot RPC end to end through a TestHost, then tests the camera parser and the
 * capture queue directly. The first test decodes the returned base64 image to check that the
 * reported height matches the real pixel data. The queue test calls Enqueue, Release and FrameTick
 * by hand. It moves a local clock to show that one capture runs at a time and that a stuck slot is
 * reclaimed only after both time and frames have passed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using Xunit;

/// <summary>Issue 11: screenshot, its camera rules and its capture queue.</summary>
public class ScreenshotTests
{
    [Fact]
    public void CapturesAScaledPngAndMovesTheCamera()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_Shot");
        JToken shot = h.Ok("screenshot", new { maxWidth = 640 });
        Assert.Equal(640, (int)shot["width"]);
        // PngSize asserts the width itself and returns the height read from the image header, so
        // this compares the reported height with the encoded image.
        Assert.Equal((int)shot["height"], PngSize(Convert.FromBase64String((string)shot["pngBase64"]), 640));

        JToken moved = h.Ok("screenshot", JObject.Parse(@"{""maxWidth"": 320, ""camera"": {""position"": {""x"": 0, ""y"": 10, ""z"": -10}, ""lookAt"": {""x"": 0, ""y"": 0, ""z"": 0}}}"));
        Assert.Equal(10f, (float)moved["camera"]["position"]["y"], 3);
        // The camera sits 10 up and 10 back from the origin it looks at, so it drops 10 over a
        // horizontal run of 10, which is a 45 degree pitch about x.
        Assert.Equal(45f, (float)moved["camera"]["rotation"]["x"], 1);

        // A maxWidth of 10 is refused as a parameter error, not clamped.
        Assert.Equal("INVALID_PARAMS", h.Fail("screenshot", new { maxWidth = 10 }));
    }

    [Theory]
    [InlineData(@"[1, 2]")]
    [InlineData(@"{""position"": {""x"": 0, ""y"": 0, ""z"": 0}}")]
    [InlineData(@"{""position"": {""x"": 1, ""y"": 1, ""z"": 1}, ""lookAt"": {""x"": 1, ""y"": 1, ""z"": 1}}")]
    [InlineData(@"{""position"": {""x"": 0, ""y"": 0, ""z"": 0}, ""rotation"": {""x"": 0, ""y"": 0}, ""zoom"": 2}")]
    [InlineData(@"{""focus"": ""g"", ""position"": {""x"": 0, ""y"": 0, ""z"": 0}}")]
    public void CameraRulesRefuseBadRequests(string camera)
    {
        // Every row must fail in CameraRules.Parse itself with INVALID_PARAMS. The rows are an
        // array instead of an object, a position alone, a position equal to its lookAt, a rotation
        // with zoom, and a focus alongside a position.
        Assert.Equal("INVALID_PARAMS", Assert.Throws<RpcException>(() => CameraRules.Parse(JToken.Parse(camera))).Code);
    }

    [Fact]
    public void CaptureQueueRunsOneCaptureAndReclaimsAStuckSlot()
    {
        var now = TimeSpan.Zero;
        var started = new System.Collections.Generic.List<CaptureQueue.Entry>();
        // The start callback records each entry it is handed and reports success. The clock reads
        // the local now, so the test can move time with no real waiting, against a 5 second limit.
        var queue = new CaptureQueue(e => { started.Add(e); return true; }, null, TimeSpan.FromSeconds(5), () => now);
        var first = new CoreTests.Completion();
        var second = new CoreTests.Completion();
        queue.Enqueue(new CaptureQueue.Entry(first, null));
        queue.Enqueue(new CaptureQueue.Entry(second, null));
        // Only the first entry starts; the second waits while the slot is taken.
        Assert.Single(started);

        queue.Release(started[0]);
        // Releasing the running entry hands the slot to the waiting one.
        Assert.Equal(2, started.Count);

        // Stuck: time alone does not reclaim the slot, frames must pass too.
        now = TimeSpan.FromSeconds(6);
        queue.FrameTick();
        // At 6 seconds the 5 second limit has passed, but one frame alone does not settle the
        // waiting completion.
        Assert.False(second.Settled);
        for (int i = 0; i < CaptureQueue.MinFramesBeforeReclaim; i++) queue.FrameTick();
        Assert.Equal("TIMEOUT", second.Code);
        // After the reclaim the timed-out entry is settled and nothing else waits, so the queue
        // reports idle.
        Assert.True(queue.Idle);
    }

    /// <summary>Decodes the PNG's header and image data; returns its height.</summary>
    private static int PngSize(byte[] png, int width)
    {
        // Checks the fixed eight-byte file signature before any chunk is read.
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png.Take(8).ToArray());
        // Reads a big-endian 32-bit integer, the byte order that PNG uses for lengths and header
        // fields.
        int Int(int at) => (png[at] << 24) | (png[at + 1] << 16) | (png[at + 2] << 8) | png[at + 3];
        // In the IHDR chunk, width sits at offset 16 and height at 20. Bit depth is at 24 and
        // colour type at 25.
        Assert.Equal(width, Int(16));
        int height = Int(20);
        // Colour type 6 is RGBA and 2 is RGB. Any other type is counted as a single channel.
        int channels = png[25] == 6 ? 4 : png[25] == 2 ? 3 : 1;
        var idat = new MemoryStream();
        // Each chunk is a 4-byte length, a 4-byte type, its data and a 4-byte CRC, so the next
        // chunk starts 12 + length bytes further on.
        for (int at = 8; at < png.Length; at += 12 + Int(at))
        {
            if (png[at + 4] == 'I' && png[at + 5] == 'D' && png[at + 6] == 'A' && png[at + 7] == 'T')
                idat.Write(png, at + 8, Int(at));
        }
        idat.Position = 0;
        var raw = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
        // Each row holds one filter byte plus width × channels × bitDepth / 8 bytes. For example,
        // a 640-wide 8-bit RGBA image has 1 + 2560 = 2561 bytes per row.
        Assert.Equal(height * (1 + width * channels * png[24] / 8), raw.Length);
        return height;
    }
}
