/*
 * A WPF login window sends a user code and password, together with a per-machine device key, the
 * machine name and the first active MAC address, to a login endpoint. It then hands the returned
 * token to a web app by opening a browser on a bridge URL that carries a Base64 JSON auth state.
 * On load it first fills the form from a credentials file encrypted with Windows DPAPI for the
 * current user, then checks a version manifest and may download and run a newer setup, which ends
 * the process. A successful login saves or deletes the remembered credentials according to the
 * checkbox, opens the browser and shuts the application down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace B2B.DesktopLogin
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Computed once, when the type is first used; CheckForUpdateAsync compares the manifest
        /// version against it.
        /// </summary>
        private static readonly Version CurrentVersion = GetCurrentVersion();

        private const int CompanyId = 1;
        private const string ApiBaseUrl = "https://api.syneno.com/";
        private const string WebBaseUrl = "https://b2b.syneno.com/";
        private const string UpdateManifestUrl = "https://b2b.syneno.com/downloads/desktop/version.json";
        private const string DeviceKeyFileName = "device.key";

        /// <summary>
        /// Holds the API base address and is used by LoginAsync; the update check uses its own
        /// short-timeout client with absolute URLs.
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Shared by request, response, manifest, auth payload and remembered-file JSON.
        /// Case-insensitive matching is not enabled, so incoming JSON must use camelCase names such
        /// as "token" or "setupUrl".
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        public MainWindow()
        {
            InitializeComponent();

            // When the 40-second timeout expires, PostAsync throws, and BtnLogin_Click shows that
            // exception's message.
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(ApiBaseUrl),
                Timeout = TimeSpan.FromSeconds(40)
            };

            // Startup work runs on Loaded rather than in the constructor, so the window is already
            // up when the update dialog may appear.
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Credentials are filled before the update check starts. CheckForUpdateAsync swallows its
        /// own exceptions, so this async void handler does not raise them.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LoadRememberedCredentials();
            await CheckForUpdateAsync();
        }

        /// <summary>
        /// The button stays disabled for the whole attempt to block double submits; the finally
        /// re-enables it, including after the early validation returns.
        /// </summary>
        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            BtnLogin.IsEnabled = false;

            try
            {
                var code = TxtCode.Text.Trim();
                var password = TxtPassword.Password;

                if (string.IsNullOrWhiteSpace(code))
                {
                    ShowError("Kullanıcı kodu veya e-posta boş olamaz.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(password))
                {
                    ShowError("Şifre boş olamaz.");
                    return;
                }

                // LoginAsync throws with a user-facing message on every failure path, so reaching
                // the next line means a non-blank token was received and result is not null.
                var result = await LoginAsync(code, password);

                // Runs only after a successful login, so rejected credentials are never written;
                // if the box is unchecked, an existing file is deleted.
                SaveOrClearRememberedCredentials(code, password);
                OpenInChrome(result, code);
                // If OpenInChrome throws, this line is skipped, the catch shows the error and the
                // window stays open.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
            finally
            {
                BtnLogin.IsEnabled = true;
            }
        }

        /// <summary>
        /// Opens a fixed web page through the shell's default handler; any failure shows a generic
        /// message.
        /// </summary>
        private void ElreVexLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://elrevex.com/",
                    UseShellExecute = true
                });
            }
            catch
            {
                ShowError("Bağlantı açılamadı.");
            }
        }

        /// <summary>
        /// Any failure, whether network, JSON, file write or process start, is silently ignored so
        /// the login form stays usable. Only a server version strictly greater than CurrentVersion
        /// leads to a prompt.
        /// </summary>
        private async Task CheckForUpdateAsync()
        {
            try
            {
                using var client = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(10)
                };

                var json = await client.GetStringAsync(UpdateManifestUrl);
                var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, JsonOptions);

                if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.SetupUrl))
                {
                    return;
                }

                if (!Version.TryParse(manifest.Version, out var serverVersion))
                {
                    return;
                }

                if (serverVersion <= CurrentVersion)
                {
                    return;
                }

                var result = MessageBox.Show(
                    $"Yeni sürüm bulundu: {serverVersion}\n\nKurulum dosyası indirilsin mi?",
                    "Güncelleme",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                // The file is named after the server version, and a file already at that path is
                // overwritten.
                var tempSetupPath = Path.Combine(
                    Path.GetTempPath(),
                    $"SYNENO-{serverVersion}.exe");

                // The whole installer is buffered in memory, and this call uses the same client,
                // so the 10-second timeout also bounds the download.
                var setupBytes = await client.GetByteArrayAsync(manifest.SetupUrl);
                await File.WriteAllBytesAsync(tempSetupPath, setupBytes);

                Process.Start(new ProcessStartInfo
                {
                    FileName = tempSetupPath,
                    UseShellExecute = true
                });

                Application.Current.Shutdown();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The body is parsed before the status is checked, so a failed response's Message can be
        /// shown. An empty or non-JSON body makes the deserializer throw, which surfaces as the
        /// read error even for HTTP failures. The checks then run in order: HTTP status (with an
        /// "HTTP 401"-style fallback text), null envelope, and finally a missing token. The Success
        /// flag is not consulted.
        /// </summary>
        private async Task<LoginResponse?> LoginAsync(string code, string password)
        {
            var request = new LoginRequest
            {
                CompanyId = CompanyId,
                Code = code,
                Password = password,
                ClientType = "Desktop",
                DeviceKey = EnsureDeviceKey(),
                DeviceName = Environment.MachineName,
                MacAddress = GetMacAddress()
            };

            var json = JsonSerializer.Serialize(request, JsonOptions);

            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync("api/auth/login-salesman", content);

            var responseText = await response.Content.ReadAsStringAsync();

            ApiResponse<LoginResponse>? result;

            try
            {
                result = JsonSerializer.Deserialize<ApiResponse<LoginResponse>>(responseText, JsonOptions);
            }
            catch
            {
                throw new InvalidOperationException("API cevabı okunamadı.");
            }

            if (!response.IsSuccessStatusCode)
            {
                var msg = result?.Message;

                if (string.IsNullOrWhiteSpace(msg))
                    msg = $"Giriş başarısız. HTTP {(int)response.StatusCode}";

                throw new InvalidOperationException(msg);
            }

            if (result == null)
            {
                throw new InvalidOperationException("API boş cevap döndü.");
            }

            if (string.IsNullOrWhiteSpace(result.Data?.Token))
            {
                throw new InvalidOperationException("Token alınamadı.");
            }
            return result.Data;
        }

        /// <summary>
        /// Any ActorType other than a case-insensitive "Salesman", including an empty one, becomes
        /// Customer. The salesman state carries only SalesmanId; the customer state uses UserId for
        /// both UserId and SelectedUserId, maps 0 to null and records the typed code or email. A
        /// blank Language falls back to "tr".
        /// </summary>
        private AngularAuthState BuildAngularAuthState(LoginResponse login, string enteredCodeOrEmail)
        {
            var actorType = string.Equals(login.ActorType, "Salesman", StringComparison.OrdinalIgnoreCase)
                ? "Salesman"
                : "Customer";

            if (actorType == "Salesman")
            {
                return new AngularAuthState
                {
                    Token = login.Token,
                    ActorType = "Salesman",
                    UserId = null,
                    SalesmanId = login.SalesmanId,
                    Language = string.IsNullOrWhiteSpace(login.Language) ? "tr" : login.Language,
                    SelectedCustomerId = null,
                    SelectedCustomerName = null,
                    SelectedUserId = null,
                    SelectedAddressNo = null,
                    SelectedUserEmail = null
                };
            }

            return new AngularAuthState
            {
                Token = login.Token,
                ActorType = "Customer",
                UserId = login.UserId != 0 ? login.UserId : null,
                SalesmanId = null,
                Language = string.IsNullOrWhiteSpace(login.Language) ? "tr" : login.Language,
                SelectedCustomerId = null,
                SelectedCustomerName = null,
                SelectedUserId = login.UserId != 0 ? login.UserId : null,
                SelectedAddressNo = null,
                SelectedUserEmail = enteredCodeOrEmail
            };
        }

        /// <summary>
        /// The state goes through camelCase JSON, UTF-8 and Base64, then is URL-escaped because
        /// Base64 contains '+', '/' and '='; for example "ab+/=" becomes "ab%2B%2F%3D".
        /// </summary>
        private void OpenInChrome(LoginResponse login, string enteredCodeOrEmail)
        {
            var state = BuildAngularAuthState(login, enteredCodeOrEmail);

            var json = JsonSerializer.Serialize(state, JsonOptions);

            var bytes = Encoding.UTF8.GetBytes(json);

            var base64 = Convert.ToBase64String(bytes);

            var url =
                WebBaseUrl.TrimEnd('/')
                + "/auth/desktop-bridge?payload="
                + Uri.EscapeDataString(base64);

            // Only these two fixed install paths are probed; a browser installed elsewhere falls
            // through to the shell default below.
            string[] chromePaths =
            {
                @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe"
            };

            var chrome = chromePaths.FirstOrDefault(File.Exists);

            if (!string.IsNullOrWhiteSpace(chrome))
            {
                // Any running process named "chrome" selects --new-tab, otherwise --new-window;
                // the URL is quoted as a single argument.
                var alreadyOpen =
                    Process.GetProcessesByName("chrome").Length > 0;

                var args = alreadyOpen
                    ? $"--new-tab \"{url}\""
                    : $"--new-window \"{url}\"";

                Process.Start(new ProcessStartInfo
                {
                    FileName = chrome,
                    Arguments = args,
                    UseShellExecute = true
                });
            }
            else
            {
                // With no executable found, the shell opens the URL in the default browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
        }

        /// <summary>
        /// A missing, unreadable or undecryptable file, or bad JSON, leaves the form empty without
        /// a message. The checkbox is ticked only when a non-blank code was stored.
        /// </summary>
        private void LoadRememberedCredentials()
        {
            try
            {
                var path = GetRememberFilePath();

                if (!File.Exists(path))
                {
                    return;
                }

                var encrypted = File.ReadAllBytes(path);

                // The CurrentUser scope ties decryption to the Windows account that wrote the
                // file; for another account this throws, and the catch ignores it.
                var raw = ProtectedData.Unprotect(
                    encrypted,
                    null,
                    DataProtectionScope.CurrentUser);

                var json = Encoding.UTF8.GetString(raw);

                var data = JsonSerializer.Deserialize<RememberedLogin>(json, JsonOptions);

                if (data == null)
                {
                    return;
                }

                TxtCode.Text = data.Code ?? string.Empty;
                TxtPassword.Password = data.Password ?? string.Empty;
                ChkRememberMe.IsChecked = !string.IsNullOrWhiteSpace(data.Code);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Errors are swallowed so that a failed save or delete does not stop the browser launch
        /// that follows.
        /// </summary>
        private void SaveOrClearRememberedCredentials(string code, string password)
        {
            try
            {
                var path = GetRememberFilePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);

                // IsChecked is a bool?, so only true saves; false and null both delete.
                if (ChkRememberMe.IsChecked == true)
                {
                    var data = new RememberedLogin
                    {
                        Code = code,
                        Password = password
                    };

                    var json = JsonSerializer.Serialize(data, JsonOptions);

                    var raw = Encoding.UTF8.GetBytes(json);

                    var encrypted = ProtectedData.Protect(
                        raw,
                        null,
                        DataProtectionScope.CurrentUser);

                    File.WriteAllBytes(path, encrypted);
                }
                else
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
            }
            catch
            {
            }
        }

        private static string GetRememberFilePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "B2BDesktopLogin",
                "remember.bin");
        }

        private static string GetDeviceKeyFilePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "B2BDesktopLogin",
                DeviceKeyFileName);
        }

        /// <summary>
        /// Reuses the stored key across runs. A missing file, or one holding only whitespace, gets
        /// a new GUID in "N" format, which is 32 hex digits without hyphens, written back to the
        /// file.
        /// </summary>
        private static string EnsureDeviceKey()
        {
            var path = GetDeviceKeyFilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                if (!string.IsNullOrWhiteSpace(existing))
                {
                    return existing;
                }
            }

            var key = Guid.NewGuid().ToString("N");
            File.WriteAllText(path, key);
            return key;
        }

        /// <summary>
        /// Takes the first interface, in enumeration order, that is up, not loopback and not
        /// tunnel, and has a non-empty address. The address is formatted as bare hex digits, such
        /// as "001122AABBCC". Returns null when no interface matches or enumeration throws.
        /// </summary>
        private static string? GetMacAddress()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(x =>
                        x.OperationalStatus == OperationalStatus.Up &&
                        x.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                        x.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Select(x => x.GetPhysicalAddress()?.ToString())
                    .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
            }
            catch
            {
                return null;
            }
        }

        private static Version GetCurrentVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);
        }

        private static void ShowError(string message)
        {
            MessageBox.Show(message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Serialized with camelCase names; a null MacAddress is written as JSON null.
    /// </summary>
    public sealed class LoginRequest
    {
        public int CompanyId { get; set; }
        public string Code { get; set; } = "";
        public string Password { get; set; } = "";
        public string ClientType { get; set; } = "Desktop";
        public string DeviceKey { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string? MacAddress { get; set; }
    }

    /// <summary>
    /// LoginAsync reads Message only on HTTP errors and Data on success.
    /// </summary>
    public sealed class ApiResponse<T>
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public T? Data { get; set; }
    }

    /// <summary>
    /// LoginAsync requires a non-blank Token; BuildAngularAuthState treats a UserId of 0 as no
    /// user.
    /// </summary>
    public sealed class LoginResponse
    {
        public string Token { get; set; } = "";
        public DateTime ExpireAtUtc { get; set; }
        public string ActorType { get; set; } = "";
        public int UserId { get; set; }
        public int? SalesmanId { get; set; }
        public string Language { get; set; } = "tr";
    }

    /// <summary>
    /// The payload the web bridge receives; unset selections are written as JSON null.
    /// </summary>
    public sealed class AngularAuthState
    {
        public int? UserId { get; set; }
        public int? SalesmanId { get; set; }
        public string ActorType { get; set; } = "";
        public string Token { get; set; } = "";
        public int? SelectedCustomerId { get; set; }
        public string? SelectedCustomerName { get; set; }
        public int? SelectedUserId { get; set; }
        public int? SelectedAddressNo { get; set; }
        public string? SelectedUserEmail { get; set; }
        public string Language { get; set; } = "tr";
    }
    /// <summary>
    /// Held as plaintext only in memory; on disk it is DPAPI-encrypted JSON.
    /// </summary>
    public sealed class RememberedLogin
    {
        public string? Code { get; set; }
        public string? Password { get; set; }
    }

    /// <summary>
    /// Defaults apply when the manifest omits a field. A missing setupUrl stays blank, which ends
    /// the update check; a missing version becomes "1.0.0", which ranks below the fallback 1.0.0.0.
    /// </summary>
    public sealed class UpdateManifest
    {
        public string Version { get; set; } = "1.0.0";
        public string SetupUrl { get; set; } = "";
        public string? ReleaseNotes { get; set; }
    }
}
