/*
 * Runs the Captura Web API in memory and checks each captura route over HTTP, with the device
 * stubs reading two temporary files. xUnit builds a fresh instance per test: the constructor wires
 * an HttpClient straight to an HttpServer set up by WebApiConfig.Register, writes a whorl finger
 * into both files and points NBIOBSP_FINGER and FUTRONIC_FINGER at them, and Dispose undoes all of
 * that. Tests then rewrite or delete a file, or clear a variable, to make a reader missing, empty
 * or holding another finger. Only the last test goes through the OWIN Startup pipeline, to check
 * its CORS headers.
 */
using Captura.Api;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin.Builder;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using Xunit;

public class CapturaTests : IDisposable
{
    private const string Api = "http://localhost/api/public/v1/captura/";
    /// <summary>
    /// GetTempFileName creates each file empty, and the stubs read whatever a file holds at call
    /// time, so a test steers a reader by rewriting or deleting its file.
    /// </summary>
    private readonly string nitgenFinger = Path.GetTempFileName(), futronicFinger = Path.GetTempFileName();
    private readonly HttpClient client;

    public CapturaTests()
    {
        var config = new HttpConfiguration();
        WebApiConfig.Register(config);
        client = new HttpClient(new HttpServer(config));
        PlaceFingers(whorl: true);
        Environment.SetEnvironmentVariable("NBIOBSP_FINGER", nitgenFinger);
        Environment.SetEnvironmentVariable("FUTRONIC_FINGER", futronicFinger);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("NBIOBSP_FINGER", null);
        Environment.SetEnvironmentVariable("FUTRONIC_FINGER", null);
        File.Delete(nitgenFinger);
        File.Delete(futronicFinger);
    }

    // A finger's ridges: rings for a whorl, else straight lines; the NITGEN reader's FIR names it.
    private void PlaceFingers(bool whorl)
    {
        // The NITGEN stub's FIR is this text's bytes, so a whorl FIR and an arch FIR differ byte
        // for byte and never match.
        File.WriteAllText(nitgenFinger, "FIR of a " + (whorl ? "whorl" : "arch"));
        using (var bitmap = new Bitmap(64, 64))
        {
            using (var graphics = Graphics.FromImage(bitmap))
            using (var pen = new Pen(Color.Black, 3))
            {
                graphics.Clear(Color.White);
                // Seven strokes at i = 4, 12, …, 60: rings of diameter i around (32,32), or
                // horizontal lines at y = i, so the two fingers give different grey grids in the
                // matcher stub.
                for (int i = 4; i < 64; i += 8)
                    if (whorl)
                        graphics.DrawEllipse(pen, 32 - i / 2, 32 - i / 2, i, i);
                    else
                        graphics.DrawLine(pen, 0, i, 64, i);
            }
            bitmap.Save(futronicFinger, ImageFormat.Png);
        }
    }

    /// <summary>
    /// Fails unless the status is 200, then reads the body as a JSON string, so a JSON null comes
    /// back as null and an empty string as "".
    /// </summary>
    private async Task<string> Get(string route)
    {
        var response = await client.GetAsync(Api + route);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsAsync<string>();
    }

    /// <summary>
    /// The Futronic stub supplies a PNG, so passing here means the service re-encoded the scan as
    /// JPEG.
    /// </summary>
    private void AssertIsJpeg(string base64)
    {
        using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(base64))))
            Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
    }

    [Fact]
    public async Task CheckDevice_ReportsTheAttachedReaders()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, Api + "CheckDevice");
        request.Headers.Add("Origin", "http://page.example");
        var response = await client.SendAsync(request);
        Assert.Equal("Nitgen=True;Futronic=True", await response.Content.ReadAsAsync<string>());
        Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());

        // With both variables cleared the NITGEN stub fails OpenDevice and the Futronic stub
        // throws, so both report False; the bare route answers like CheckDevice.
        Environment.SetEnvironmentVariable("NBIOBSP_FINGER", null);
        Environment.SetEnvironmentVariable("FUTRONIC_FINGER", null);
        Assert.Equal("Nitgen=False;Futronic=False", await Get(""));
        Assert.Equal("Nitgen=False;Futronic=False", await Get("CheckDevice"));
    }

    [Fact(Timeout = 60000)]
    public async Task Capturar_ReadsTheChosenReader()
    {
        Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(nitgenFinger)), await Get("Capturar/1"));
        AssertIsJpeg(await Get("Capturar/2"));
        Assert.Null(await Get("Capturar/3"));

        File.Delete(nitgenFinger);
        Assert.Null(await Get("Capturar/1"));

        // Bytes that are no image make the Futronic stub's Bitmap constructor throw, which
        // surfaces as a 500.
        File.WriteAllText(futronicFinger, "no image");
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync(Api + "Capturar/2")).StatusCode);
        File.Delete(futronicFinger);
        // Without the file the Futronic stub never raises FingerDetected, yet the route must still
        // answer 200 with null; the Fact's 60-second timeout fails the test rather than letting it
        // hang.
        Assert.Null(await Get("Capturar/2"));
    }

    [Fact]
    public async Task Enroll_ReadsTheChosenReader()
    {
        Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(nitgenFinger)), await Get("Enroll/1"));
        AssertIsJpeg(await Get("Enroll/2"));
        // Unlike Capturar, an unknown reader or one that cannot open gives an empty string, not
        // null.
        Assert.Equal("", await Get("Enroll/3"));

        Environment.SetEnvironmentVariable("NBIOBSP_FINGER", null);
        Assert.Equal("", await Get("Enroll/1"));
    }

    [Fact(Timeout = 60000)]
    public async Task Comparar_GivesATokenOnlyForTheSameFinger()
    {
        var stored = new[] { await Get("Enroll/1"), await Get("Enroll/2") };
        // Each call sends the reader's stored template both as a GET query and as a POST JSON
        // body, and both replies are checked; (leitor - 1) % 2 maps 1 to 0, 2 to 1 and 3 back to
        // 0.
        Func<int, Task<string>[]> compare = leitor => new[]
        {
            Get($"Comparar?Digital={Uri.EscapeDataString(stored[(leitor - 1) % 2])}&idFuncionario=7&Leitor={leitor}"),
            client.PostAsJsonAsync(Api + "Comparar", new { Digital = stored[(leitor - 1) % 2], idFuncionario = 7, Leitor = leitor })
                .ContinueWith(post => post.Result.Content.ReadAsAsync<string>()).Unwrap()
        };

        // Issuer and audience are not checked, but the handler's default lifetime check still
        // applies.
        var key = new SymmetricSecurityKey(Encoding.ASCII.GetBytes("a key for the tests only"));
        foreach (var leitor in new[] { 1, 2 })
            foreach (var token in await Task.WhenAll(compare(leitor)))
            {
                var claims = new JwtSecurityTokenHandler().ValidateToken(token, new TokenValidationParameters { IssuerSigningKey = key, ValidateIssuer = false, ValidateAudience = false }, out _);
                Assert.Equal("7", claims.FindFirst("idFunc").Value);
                Assert.NotEqual(stored[(leitor - 1) % 2], claims.FindFirst("template").Value);
            }

        // Both readers now hold an arch that matches neither stored whorl, so every reader and
        // both request forms give an empty string.
        PlaceFingers(whorl: false);
        foreach (var leitor in new[] { 1, 2, 3 })
            Assert.Equal(new[] { "", "" }, await Task.WhenAll(compare(leitor)));

        File.Delete(futronicFinger);
        Assert.Equal(new[] { "", "" }, await Task.WhenAll(compare(2)));
    }

    [Fact]
    public async Task Startup_AllowsCallsFromAnyOrigin()
    {
        var app = new AppBuilder();
        new Startup().Configuration(app);
        var invoker = app.Build();

        var request = new HttpRequestMessage(HttpMethod.Get, Api);
        request.Headers.Add("Origin", "http://page.example");
        var response = await invoker.SendAsync(request, default);
        Assert.Equal("Nitgen=True;Futronic=True", await response.Content.ReadAsAsync<string>());
        Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());

        // The CORS handler answers this preflight itself, echoing the requested method and
        // headers.
        var preflight = new HttpRequestMessage(HttpMethod.Options, Api + "Comparar");
        preflight.Headers.Add("Origin", "http://page.example");
        preflight.Headers.Add("Access-Control-Request-Method", "POST");
        preflight.Headers.Add("Access-Control-Request-Headers", "content-type");
        response = await invoker.SendAsync(preflight, default);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("POST", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
        Assert.Equal("content-type", response.Headers.GetValues("Access-Control-Allow-Headers").Single());
    }
}
