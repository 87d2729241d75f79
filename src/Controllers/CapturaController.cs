/*
 * Drives two fingerprint readers chosen by an integer: 1 uses the NBioAPI SDK and 2 uses the
 * Futronic FS26 device with SourceAFIS matching. Status endpoints probe each reader by opening and
 * closing it. Capture and enrollment return the NBioAPI text template or, for Futronic, a Base64
 * JPEG of the scanned finger. Comparison captures a live finger, matches it against the template
 * passed in, and on a match returns a signed JWT. The controller has no fields, so each call
 * builds its own SDK and device objects.
 */
using Microsoft.IdentityModel.Tokens;
using NITGEN.SDK.NBioBSP;
using SourceAFIS.Simple;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using System.Web.Http;
using System.Web.Http.Cors;

namespace Captura.Api.Controllers
{

    [RoutePrefix("api/public/v1/captura")]
    public class CapturaController : ApiController
    {
        /// <summary>
        /// Reports both readers in one string, e.g. "Nitgen=True;Futronic=False". The second probe
        /// starts only after the first has finished.
        /// </summary>
        [EnableCors("*", "*", "*")]
        [HttpGet]
        [Route("")]
        public async Task<string> Index()
        {
            var checkNitgen = await Task.Run(() => { return CheckNitgen(); });
            var checkFutronic = await Task.Run(() => { return CheckFutronic(); });

            var resultado = $"Nitgen={checkNitgen};Futronic={checkFutronic}";

            return resultado;
        }

        /// <summary>
        /// Returns the same string as Index under a named route.
        /// </summary>
        [EnableCors("*", "*", "*")]
        [HttpGet]
        [Route("CheckDevice")]
        public async Task<string> CheckDevice()
        {
            var checkNitgen = await Task.Run(() => { return CheckNitgen(); });
            var checkFutronic = await Task.Run(() => { return CheckFutronic(); });

            var resultado = $"Nitgen={checkNitgen};Futronic={checkFutronic}";

            return resultado;
        }

        /// <summary>
        /// The reader counts as present when opening it leaves an opened device id other than NONE.
        /// Any exception from the SDK reports false.
        /// </summary>
        private bool CheckNitgen()
        {
            try
            {
                NBioAPI oNBioAPI = new NBioAPI();

                const ushort USER_ID = 255;

                oNBioAPI.OpenDevice(USER_ID);
                short OpenedDeviceID = oNBioAPI.GetOpenedDeviceID();
                oNBioAPI.CloseDevice(USER_ID);

                return OpenedDeviceID != (int)NBioAPI.Type.DEVICE_ID.NONE;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The reader counts as present if it can be accessed and finger detection started and
        /// stopped without an exception, so no finger is needed.
        /// </summary>
        private bool CheckFutronic()
        {
            try
            {
                var deviceAccessor = new Futronic.Devices.FS26.DeviceAccessor();
                var fingerprintDevice = deviceAccessor.AccessFingerprintDevice();

                fingerprintDevice.StartFingerDetection();
                fingerprintDevice.StopFingerDetection();
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// An id of 1 runs the blocking NBioAPI capture on the thread pool and 2 awaits the
        /// event-driven Futronic capture. Any other id from 1 up returns null, and ids below 1 fail
        /// the route constraint.
        /// </summary>
        [HttpGet]
        [Route("Capturar/{id:int:min(1)}")]
        public async Task<string> Capturar(int id)
        {
            if (id == 1)
                return await Task.Run(() => { return CapturarNitgen(); });
            else if (id == 2)
                return await CapturarFutronic();
            else
                return null;
        }

        private string CapturarNitgen()
        {
            NBioAPI oNBioAPI = new NBioAPI();

            var retGetInitInfo = oNBioAPI.GetInitInfo(out NBioAPI.Type.INIT_INFO_0 initInfo);
            // Quality, timeout and security settings are applied only when the current init info
            // could be read; otherwise the SDK's existing values stay.
            if (retGetInitInfo == (uint)NBioAPI.Error.NONE)
            {
                initInfo.EnrollImageQuality = 50;
                initInfo.VerifyImageQuality = 30;
                initInfo.DefaultTimeout = 10000;
                initInfo.SecurityLevel = (uint)NBioAPI.Type.FIR_SECURITY_LEVEL.BELOW_NORMAL;
                oNBioAPI.SetInitInfo(0, initInfo);
            }

            // Create Index Search Object
            NBioAPI.IndexSearch oIndexSearch = new NBioAPI.IndexSearch(oNBioAPI);

            const ushort USER_ID = 255;

            oNBioAPI.OpenDevice(USER_ID);
            NBioAPI.Type.HFIR hNewFIR;

            // The handle, not the return code, decides the result below.
            oNBioAPI.Capture(out hNewFIR);

            try
            {
                if (hNewFIR != null)
                {
                    NBioAPI.Type.FIR_TEXTENCODE textFIRObject;
                    // Produces the text encoding, the same form that CompararDigitalNitgen reads
                    // back from Digital.
                    oNBioAPI.GetTextFIRFromHandle(hNewFIR, out textFIRObject, true);
                    return textFIRObject.TextFIR;
                }
                else
                    return null;

            }
            catch (Exception ex)
            {
                throw new Exception("ERRO:... " + ex.Message);
            }
            finally
            {
                // Closes the device on every exit from the try block, including a null handle and
                // the wrapped exception.
                oNBioAPI.CloseDevice(USER_ID);
            }
        }

        /// <summary>
        /// Starts detection, then races the first FingerDetected event against a 10000 ms delay.
        /// The handler stops detection, reads the image and completes the task with its Base64
        /// JPEG, or faults it with the read error, which the final await rethrows. If the delay
        /// wins, detection is stopped and null is returned.
        /// </summary>
        private async Task<string> CapturarFutronic()
        {
            var deviceAccessor = new Futronic.Devices.FS26.DeviceAccessor();
            var fingerprintDevice = deviceAccessor.AccessFingerprintDevice();

            fingerprintDevice.StartFingerDetection();

            var tcs = new TaskCompletionSource<string>();

            EventHandler onFingerDetected = (source, args) =>
            {
                try
                {
                    fingerprintDevice.StopFingerDetection();
                    Bitmap fingerprintImage = fingerprintDevice.ReadFingerprint();
                    var base64String = BitmapToBase64(fingerprintImage);
                    fingerprintImage.Dispose();
                    tcs.SetResult(base64String);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            };

            fingerprintDevice.FingerDetected += onFingerDetected;
            if (await Task.WhenAny(tcs.Task, Task.Delay(10000)) != tcs.Task)
            {
                fingerprintDevice.StopFingerDetection();
                return null;
            }
            return await tcs.Task;
        }

        /// <summary>
        /// JPEG encoding means callers get a compressed image, not the raw sensor bitmap; the
        /// caller still owns and disposes the bitmap.
        /// </summary>
        private string BitmapToBase64(Bitmap bitmap)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // Save the bitmap to the memory stream as JPEG
                bitmap.Save(memoryStream, ImageFormat.Jpeg);

                // Convert the memory stream to a Base64 string
                return Convert.ToBase64String(memoryStream.ToArray());
            }
        }

        /// <summary>
        /// The stream stays open because a GDI+ Bitmap reads from its source stream for its
        /// lifetime. A malformed string throws FormatException.
        /// </summary>
        public Bitmap Base64ToBitmap(string base64String)
        {
            MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(base64String));
            return new Bitmap(memoryStream);
        }

        /// <summary>
        /// Uses the same reader choice as Capturar, but unknown ids return an empty string instead
        /// of null.
        /// </summary>
        [EnableCors("*", "*", "*")]
        [HttpGet]
        [Route("Enroll/{id:int:min(1)}")]
        public async Task<string> Enroll(int id)
        {
            if (id == 1)
                return await Task.Run(() => { return EnrollNitgen(); });
            else if (id == 2)
                return await EnrollFutronic();
            else
                return "";
        }

        /// <summary>
        /// Runs SDK enrollment with no payload and returns the text template, or an empty string
        /// when no handle or text came back.
        /// </summary>
        private string EnrollNitgen()
        {
            string resul = "";
            NBioAPI oNBioAPI = new NBioAPI();

            // Create Index Search Object
            NBioAPI.IndexSearch oIndexSearch = new NBioAPI.IndexSearch(oNBioAPI);
            NBioAPI.Type.WINDOW_OPTION WindowOption = new NBioAPI.Type.WINDOW_OPTION();

            WindowOption.WindowStyle = (uint)NBioAPI.Type.WINDOW_STYLE.NO_WELCOME;

            const ushort USER_ID = 255;

            oNBioAPI.OpenDevice(USER_ID);

            var ret = oNBioAPI.Enroll(out NBioAPI.Type.HFIR hNewFIR, (NBioAPI.Type.FIR_PAYLOAD)null);

            if (ret != (uint)NBioAPI.Error.NONE)
            {
                oNBioAPI.CloseDevice(USER_ID);
            }

            // GET TEXT FIR
            if (hNewFIR != null)
            {
                oNBioAPI.GetTextFIRFromHandle(hNewFIR, out NBioAPI.Type.FIR_TEXTENCODE textFIRObject, true);

                if (textFIRObject.TextFIR != null)
                {
                    oNBioAPI.CloseDevice(USER_ID);
                    resul = textFIRObject.TextFIR;
                }
            }

            return resul;
        }

        /// <summary>
        /// Enrollment for this reader is a plain capture, so it returns the Base64 JPEG or null
        /// after 10 seconds without a finger.
        /// </summary>
        private async Task<string> EnrollFutronic()
        {
            return await CapturarFutronic();
        }

        /// <summary>
        /// Leitor 1 verifies a live NBioAPI capture against the text template in Digital. Leitor 2
        /// matches a live Futronic image against the Base64 image in Digital. Any other Leitor
        /// leaves the result false. An empty string therefore covers a non-match, an unknown reader
        /// and a token failure alike.
        /// </summary>
        [HttpGet]
        [Route("Comparar")]
        public async Task<string> Comparar(string Digital, int idFuncionario, int Leitor = 1)
        {
            string generatedToken = "";
            var resul = false;

            if (Leitor == 1)
                resul = await Task.Run(() => { return CompararDigitalNitgen(Digital, idFuncionario); });
            else if (Leitor == 2)
                resul = await CompararDigitalFutronic(Digital, idFuncionario);

            if (resul)
                generatedToken = GerarTokenJWT(Digital, idFuncionario);

            return generatedToken;
        }

        /// <summary>
        /// Body-bound counterpart of the GET action, with the same branching and result.
        /// </summary>
        [HttpPost]
        [Route("Comparar")]
        public async Task<string> Comparar([FromBody] CompararDto compararDto)
        {
            string generatedToken = "";
            var resul = false;


            if (compararDto.Leitor == 1)
                resul = await Task.Run(() => { return CompararDigitalNitgen(compararDto.Digital, compararDto.idFuncionario); });
            else if (compararDto.Leitor == 2)
                resul = await CompararDigitalFutronic(compararDto.Digital, compararDto.idFuncionario);

            if (resul)
                generatedToken = GerarTokenJWT(compararDto.Digital, compararDto.idFuncionario);

            return generatedToken;
        }

        public class CompararDto
        {
            public string Digital { get; set; }
            public int idFuncionario { get; set; }
            /// <summary>
            /// Keeps the NBioAPI reader when the request body omits Leitor.
            /// </summary>
            public int Leitor { get; set; } = 1;
        }

        /// <summary>
        /// Wraps the caller's template as a FIR text encoding, captures a live finger and returns
        /// the match verdict from VerifyMatch. The device is opened and closed within this call.
        /// </summary>
        private bool CompararDigitalNitgen(string Digital, int idFuncionario)
        {
            // Create NBioAPI() object.
            NBioAPI oNBioAPI = new NBioAPI();
            const ushort USER_ID = 255;
            bool result;

            NBioAPI.Type.HFIR hNewFIR;
            NBioAPI.Type.FIR_TEXTENCODE textFIR = new NBioAPI.Type.FIR_TEXTENCODE();
            NBioAPI.Type.FIR_PAYLOAD payload = new NBioAPI.Type.FIR_PAYLOAD();

            textFIR.TextFIR = Digital.ToString();

            oNBioAPI.OpenDevice(USER_ID);
            oNBioAPI.Capture(out hNewFIR);

            // Query Match
            oNBioAPI.VerifyMatch(hNewFIR, textFIR, out result, payload);
            oNBioAPI.CloseDevice(USER_ID);
            return result;
        }

        /// <summary>
        /// Builds a one-person gallery from the stored Base64 image, then waits up to 10 seconds
        /// for a live finger. The handler matches the live image against that gallery. A timeout
        /// returns false, and a read or match exception surfaces through the final await.
        /// </summary>
        private async Task<bool> CompararDigitalFutronic(string Digital, int idFuncionario)
        {
            AfisEngine Afis = new AfisEngine();
            Fingerprint fp1 = new Fingerprint();
            var allPersons = new List<Person>();

            Person welder1 = new Person();
            var bitmap = Base64ToBitmap(Digital);
            fp1.AsBitmap = bitmap;
            welder1.Fingerprints.Add(fp1);
            // Templates are extracted now, since Identify compares extracted templates rather than
            // bitmaps.
            Afis.Extract(welder1);

            allPersons.Add(welder1);

            var deviceAccessor = new Futronic.Devices.FS26.DeviceAccessor();
            var fingerprintDevice = deviceAccessor.AccessFingerprintDevice();

            fingerprintDevice.StartFingerDetection();

            var tcs = new TaskCompletionSource<bool>();

            EventHandler onFingerDetected = (source, args) =>
            {
                try
                {
                    fingerprintDevice.StopFingerDetection();
                    Bitmap fingerprintImage = fingerprintDevice.ReadFingerprint();
                    var resul = ValidateFingerprintFutronic(fingerprintImage, allPersons);
                    fingerprintImage.Dispose();

                    tcs.SetResult(resul);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            };

            fingerprintDevice.FingerDetected += onFingerDetected;
            if (await Task.WhenAny(tcs.Task, Task.Delay(10000)) != tcs.Task)
            {
                fingerprintDevice.StopFingerDetection();
                return false;
            }
            return await tcs.Task;
        }

        /// <summary>
        /// A match is any candidate that Identify returns under the engine's default threshold.
        /// With a one-person gallery, this acts as a yes/no verification.
        /// </summary>
        private bool ValidateFingerprintFutronic(Bitmap bitmap, List<Person> allPersons)
        {
            AfisEngine Afis = new AfisEngine();

            Person probe = new Person();
            var fp = new Fingerprint();
            fp.AsBitmap = bitmap;
            probe.Fingerprints.Add(fp);
            Afis.Extract(probe);

            var candidates = Afis.Identify(probe, allPersons);

            return candidates.Any();
        }

        /// <summary>
        /// Signs with HMAC-SHA256 using the ASCII bytes of the JwtSecretKey setting, valid for five
        /// minutes. The template claim holds the Base64 SHA-256 of Digital rather than Digital
        /// itself. Any failure, such as a missing setting, becomes an empty string.
        /// </summary>
        private string GerarTokenJWT(string Digital, int idFuncionario)
        {
            try
            {
                var secretKey = WebConfigurationManager.AppSettings["JwtSecretKey"];
                var symmetricKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(secretKey));
                var tokenHandler = new JwtSecurityTokenHandler();

                var tokenDescriptor = new SecurityTokenDescriptor
                {
                    Subject = new ClaimsIdentity(new[]
                    {
                        new Claim("idFunc", idFuncionario.ToString()),
                        new Claim("template", Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(Digital))))
                    }),
                    Expires = DateTime.UtcNow.AddMinutes(5),
                    SigningCredentials = new SigningCredentials(symmetricKey, SecurityAlgorithms.HmacSha256Signature)
                };
                var token = tokenHandler.CreateToken(tokenDescriptor);

                return tokenHandler.WriteToken(token);
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
