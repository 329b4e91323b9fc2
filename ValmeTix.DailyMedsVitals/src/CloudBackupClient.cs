/*
 * Links this device to a Firebase email/password account, then uses its short-lived ID token to
 * upload, list, download and delete backups on a configured backup service, and to request
 * checkout quotes and links. The account id, rotated refresh token, recovery code and last-upload
 * time are kept in one session file; secrets are protected with Windows DPAPI for the current
 * user. CloudBackupCrypto turns the 32-byte recovery code into separate identifier, encryption and
 * MAC keys bound to the account id. An upload zips the local store, wraps it in a "DMV1" envelope
 * and posts it; a download reverses this. SignIn (or a saved session) must exist before any
 * service call, because Authenticate needs the stored uid and refresh token.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Drawing.Imaging; using System.Globalization; using System.IO; using System.IO.Compression; using System.Linq; using System.Net; using System.Net.Http; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Text; using System.Windows.Forms; using System.Windows.Forms.DataVisualization.Charting;
namespace ValmeTix.DailyMedsVitals {
/// <summary>
/// The HttpClient does not follow redirects and gives up after 60 seconds; TLS 1.2 is added to the
/// process-wide protocol set. Session re-reads the file on each access, so every property and
/// method sees the latest saved state.
/// </summary>
public sealed class CloudBackupClient:IDisposable{readonly Store store;readonly CloudBackupConfig config;readonly HttpClient http;string token;readonly System.Web.Script.Serialization.JavaScriptSerializer json=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=1048576};DateTime expires=DateTime.MinValue;public CloudBackupClient(Store s){store=s;config=CloudBackupConfig.Read();ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false});http.Timeout=TimeSpan.FromSeconds(60);}Dictionary<string,object> Session=>store.Read("cloud-backup-private.json",new Dictionary<string,object>())as Dictionary<string,object>??new Dictionary<string,object>();public string Account=>Store.Text(Session,"uid");
public string SavedAccountEmail=>Store.Text(Session,"email");
/// <summary>
/// Enabled is true only when the stored "enabled" text equals "true", ignoring case; a missing key
/// means disabled.
/// </summary>
public bool Enabled=>Store.Text(Session,"enabled").Equals("true",StringComparison.OrdinalIgnoreCase);
/// <summary>
/// DPAPI with CurrentUser scope means a protected value written here can only be unprotected by the
/// same Windows user on this machine.
/// </summary>
static string Protect(string value)=>Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value),null,DataProtectionScope.CurrentUser));static string Unprotect(string value)=>Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value),null,DataProtectionScope.CurrentUser));
/// <summary>
/// Update holds the store's exclusive lock across read, change and write, so two changes to the
/// session file cannot overwrite each other.
/// </summary>
void Update(Action<Dictionary<string,object>> change){using(store.AcquireExclusiveLock()){var p=Session;change(p);store.Write("cloud-backup-private.json",p);}}Dictionary<string,object> Parse(string text)=>json.Deserialize<Dictionary<string,object>>(text);
/// <summary>
/// Only the status code is checked; the reply body is never read, and any failure gives one generic
/// message.
/// </summary>
public void ResetPassword(string email){using(var body=new StringContent(json.Serialize(new{requestType="PASSWORD_RESET",email=email.Trim()}),Encoding.UTF8,"application/json")){var r=http.PostAsync("https://identitytoolkit.googleapis.com/v1/accounts:sendOobCode?key="+Uri.EscapeDataString(config.ApiKey),body).GetAwaiter().GetResult();using(r){if(!r.IsSuccessStatusCode)throw new InvalidOperationException("Password-reset request could not be completed. Check the email address and try again.");}}}
/// <summary>
/// Takes the first space-separated word of error.message, so "WEAK_PASSWORD : Password should be at
/// least 6 characters" maps to WEAK_PASSWORD. An unparsable body leaves the code empty and falls to
/// the default message.
/// </summary>
internal static string SignInFailure(string responseText,bool create){string code="";try{var response=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string,object>>(responseText);object error;if(response!=null&&response.TryGetValue("error",out error)){var details=error as Dictionary<string,object>;if(details!=null)code=Store.Text(details,"message");}}catch{}code=(code??"").Split(' ')[0];switch(code){
case "EMAIL_EXISTS":return "This email already has a backup account. Uncheck 'create a new backup account', then sign in with its password. Do not purchase again.";
case "INVALID_EMAIL":return "The backup email address is invalid. Check it and try again.";
case "WEAK_PASSWORD":return "Choose a stronger backup-account password and try again.";
case "EMAIL_NOT_FOUND":case "INVALID_PASSWORD":case "INVALID_LOGIN_CREDENTIALS":return "Firebase did not accept that email/password combination. Use the same backup account that started checkout, or choose Reset account password. Do not purchase again.";
case "USER_DISABLED":return "This backup account has been disabled. Do not make another purchase; contact ValmeTix support.";
case "TOO_MANY_ATTEMPTS_TRY_LATER":return "Firebase temporarily blocked repeated sign-in attempts. Try again later or reset the password. Do not purchase again.";
case "OPERATION_NOT_ALLOWED":return "Email/password sign-in is not enabled for this Firebase service. Contact ValmeTix support.";
case "INVALID_API_KEY":case "PROJECT_NOT_FOUND":return "The Firebase test configuration is incorrect. Do not make another purchase; report this error.";
// The default wording depends on whether an account was being created or signed into.
default:return create?"Account creation could not be completed. Check your email and password; do not purchase again.":"Backup sign-in was rejected. Check the account email and password; do not purchase again.";}}
public void SignIn(string email,string password,bool create){if(string.IsNullOrWhiteSpace(email)||string.IsNullOrWhiteSpace(password))throw new InvalidOperationException("Enter the backup-account email and password before signing in.");if(Account!=""&&(create||!string.Equals(SavedAccountEmail,email.Trim(),StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("Sign out of the saved backup account before switching or creating another account. Purchases remain linked to the original account.");using(var body=new StringContent(json.Serialize(new{email=email.Trim(),password,returnSecureToken=true}),Encoding.UTF8,"application/json")){var r=http.PostAsync("https://identitytoolkit.googleapis.com/v1/accounts:"+(create?"signUp":"signInWithPassword")+"?key="+Uri.EscapeDataString(config.ApiKey),body).GetAwaiter().GetResult();using(r){var response=r.Content.ReadAsStringAsync().GetAwaiter().GetResult();if(!r.IsSuccessStatusCode)throw new InvalidOperationException(SignInFailure(response,create));var value=Parse(response);string uid=Store.Text(value,"localId"),refresh=Store.Text(value,"refreshToken");if(uid==""||refresh=="")throw new InvalidDataException("Incomplete sign-in.");string existing=Account;if(existing!=""&&existing!=uid)throw new InvalidOperationException("This app has a saved backup session for a different account. Sign out of that account before switching. Any previous purchase remains linked to the original account; do not purchase again.");Update(s=>{s["uid"]=uid;s["refresh"]=Protect(refresh);s["email"]=email.Trim();s["endpoint"]=config.Endpoint;});token=Store.Text(value,"idToken");expires=DateTime.UtcNow.AddMinutes(50);}}}
/// <summary>
/// Returns at once while a cached token is younger than 50 minutes. Otherwise it requires a saved
/// uid and refresh token for the currently configured endpoint, exchanges the refresh token, and
/// rejects a reply whose user_id is not the saved account. The new refresh token replaces the old
/// one, so each refresh rewrites the session file.
/// </summary>
void Authenticate(){if(token!=null&&DateTime.UtcNow<expires)return;var session=Session;if(Store.Text(session,"refresh")==""||Store.Text(session,"uid")=="")throw new InvalidOperationException("No backup account is signed in on this device. Sign in using the account that started checkout; do not purchase again.");if(Store.Text(session,"endpoint")!=config.Endpoint)throw new InvalidOperationException("Your saved session belongs to a different backup service configuration. Sign in again using the original account; do not purchase again.");using(var body=new FormUrlEncodedContent(new[]{new KeyValuePair<string,string>("grant_type","refresh_token"),new KeyValuePair<string,string>("refresh_token",Unprotect(Store.Text(session,"refresh")))})){var r=http.PostAsync("https://securetoken.googleapis.com/v1/token?key="+Uri.EscapeDataString(config.ApiKey),body).GetAwaiter().GetResult();using(r){var response=r.Content.ReadAsStringAsync().GetAwaiter().GetResult();if(!r.IsSuccessStatusCode)throw new InvalidOperationException("Backup sign-in expired. Sign in again.");var value=Parse(response);if(Store.Text(value,"user_id")!=Account)throw new InvalidDataException("Backup account mismatch.");token=Store.Text(value,"id_token");expires=DateTime.UtcNow.AddMinutes(50);Update(v=>v["refresh"]=Protect(Store.Text(value,"refresh_token")));}}}
/// <summary>
/// Every service call goes through here with a fresh-enough token and the channel header. The body
/// is read in 8 KB chunks, and reading stops with an error once the total would pass
/// MaximumEnvelope (10 MiB), even for error replies. Only the "backups" path sends octet-stream;
/// others send JSON. A failing reply's "error" field becomes the exception message when it parses.
/// </summary>
byte[] Request(string path,HttpMethod method,byte[] data=null,string keyId=null){Authenticate();using(var request=new HttpRequestMessage(method,config.Endpoint+"/v1/"+path)){request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",token);request.Headers.Add("x-dmv-channel",config.Channel);if(keyId!=null)request.Headers.Add("x-key-id",keyId);if(data!=null){request.Content=new ByteArrayContent(data);request.Content.Headers.ContentType=new System.Net.Http.Headers.MediaTypeHeaderValue(path=="backups"?"application/octet-stream":"application/json");}using(var r=http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult()){using(var stream=r.Content.ReadAsStreamAsync().GetAwaiter().GetResult()){using(var output=new MemoryStream()){var buffer=new byte[8192];int count;while((count=stream.Read(buffer,0,buffer.Length))>0){if(output.Length+count>CloudBackupCrypto.MaximumEnvelope)throw new InvalidDataException("Backup response exceeds the supported size.");output.Write(buffer,0,count);}var bytes=output.ToArray();if(!r.IsSuccessStatusCode){string message="Backup service could not finish.";try{message=Store.Text(Parse(Encoding.UTF8.GetString(bytes)),"error");}catch{}throw new InvalidOperationException(message);}return bytes;}}}}}
byte[] JsonBytes(object value)=>Encoding.UTF8.GetBytes(json.Serialize(value));
/// <summary>
/// The checkout endpoint must be an absolute https URI with no user info and no fragment. A 400 or
/// 409 reply passes the service's raw body text to the user; any other failure gives a generic
/// message.
/// </summary>
Dictionary<string,object> CheckoutRequest(object input){Authenticate();Uri endpoint;if(!Uri.TryCreate(config.CheckoutEndpoint,UriKind.Absolute,out endpoint)||endpoint.Scheme!="https"||endpoint.UserInfo!=""||endpoint.Fragment!="")throw new InvalidOperationException("Cloud backup checkout has not been configured.");using(var request=new HttpRequestMessage(HttpMethod.Post,endpoint)){request.Content=new StringContent(json.Serialize(input),Encoding.UTF8,"application/json");request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",token);request.Headers.Add("x-dmv-channel",config.Channel);using(var response=http.SendAsync(request).GetAwaiter().GetResult()){var text=response.Content.ReadAsStringAsync().GetAwaiter().GetResult();if(!response.IsSuccessStatusCode)throw new InvalidOperationException(response.StatusCode==System.Net.HttpStatusCode.BadRequest||response.StatusCode==System.Net.HttpStatusCode.Conflict?text:"Cloud backup checkout is unavailable. Try again later.");return Parse(text);}}}
/// <summary>
/// An aligned quote sends the saved license key and instance id; a yearly quote sends nulls for
/// both.
/// </summary>
public Dictionary<string,object> BackupQuote(bool aligned){var state=LemonLicenseClient.Load();return CheckoutRequest(new{action="quote",term=aligned?"aligned":"year",licenseKey=aligned?state.Key:null,instanceId=aligned?state.InstanceId:null});}
/// <summary>
/// The returned checkout link is accepted only as https on lemonsqueezy.com or one of its
/// subdomains.
/// </summary>
public string CheckoutUrl(string quoteToken){Uri url;if(!Uri.TryCreate(Store.Text(CheckoutRequest(new{action="checkout",quoteToken}),"url"),UriKind.Absolute,out url)||url.Scheme!="https"||(!url.Host.Equals("lemonsqueezy.com",StringComparison.OrdinalIgnoreCase)&&!url.Host.EndsWith(".lemonsqueezy.com",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Invalid checkout destination.");return url.AbsoluteUri;}
public Dictionary<string,object> Status(){return Parse(Encoding.UTF8.GetString(Request("status",HttpMethod.Get)));}
/// <summary>
/// Expects an "items" array in the reply; each element must be a JSON object.
/// </summary>
public Dictionary<string,object>[] List(){return Store.ArrayOf(Parse(Encoding.UTF8.GetString(Request("backups",HttpMethod.Get)))["items"]).Cast<Dictionary<string,object>>().ToArray();}
/// <summary>
/// Requires uid, refresh token and stored code, and that the session's endpoint matches the current
/// configuration, before unprotecting and reformatting the code.
/// </summary>
public string SavedRecoveryCode(){var session=Session;if(Store.Text(session,"uid")==""||Store.Text(session,"refresh")==""||Store.Text(session,"code")=="")throw new InvalidOperationException("This device has no saved recovery code. Use your secure copy or printed recovery code.");if(Store.Text(session,"endpoint")!=config.Endpoint)throw new InvalidOperationException("Sign in to the original backup service before viewing its saved code.");return CloudBackupCrypto.Normalize(Unprotect(Store.Text(session,"code")));}
/// <summary>
/// The code is normalized first, so lowercase or differently spaced input yields the same key id.
/// The code is saved locally only after the service accepts the key id, because Request throws on
/// failure.
/// </summary>
public void Enable(string code){code=CloudBackupCrypto.Normalize(code);string id=CloudBackupCrypto.KeyId(code,Account);Request("enable",HttpMethod.Post,JsonBytes(new{keyId=id}));Update(s=>{s["code"]=Protect(code);s["enabled"]=true;});}
/// <summary>
/// Sends an empty JSON object to the disable route, then marks backup off locally.
/// </summary>
public void Pause(){Request("disable",HttpMethod.Post,JsonBytes(new{}));Update(s=>s["enabled"]=false);}
/// <summary>
/// DeleteAll keeps the sign-in but drops the saved code and last-upload time; SignOut clears the
/// whole session and the cached token.
/// </summary>
public void DeleteAll(){Request("all",HttpMethod.Delete);Update(s=>{s["enabled"]=false;s.Remove("code");s.Remove("lastUploadUtc");});}public void SignOut(){Update(s=>s.Clear());token=null;expires=DateTime.MinValue;}
/// <summary>
/// Due when enabled and either no parsable last-upload time exists or at least 24 hours have
/// passed; a last upload at 09:00 UTC becomes due again at 09:00 UTC the next day.
/// </summary>
public bool Due(){DateTime last;return Enabled&&(!DateTime.TryParse(Store.Text(Session,"lastUploadUtc"),null,DateTimeStyles.RoundtripKind,out last)||DateTime.UtcNow-last.ToUniversalTime()>=TimeSpan.FromHours(24));}
public string LastSuccess=>Store.Text(Session,"lastUploadUtc");
/// <summary>
/// The server's canUpload flag is checked first; if it is not "true", backup is switched off
/// locally before the error is thrown.
/// </summary>
public void Upload(){var session=Session;if(!Enabled)throw new InvalidOperationException("Enable cloud backup first.");var status=Status();if(!Store.Text(status,"canUpload").Equals("true",StringComparison.OrdinalIgnoreCase)){Update(v=>v["enabled"]=false);throw new InvalidOperationException("Cloud uploads are disabled or your paid period ended. Check status before re-enabling backup.");}
// The zip and envelope buffers are zeroed in finally, whether or not the upload succeeds. The "o"
// format round-trips with the RoundtripKind parse in Due.
string code=Unprotect(Store.Text(session,"code"));byte[] zip=null,envelope=null;try{zip=CompleteBackup.CreateBytes(store);envelope=CloudBackupCrypto.Encrypt(zip,code,Account);Request("backups",HttpMethod.Post,envelope,CloudBackupCrypto.KeyId(code,Account));Update(v=>v["lastUploadUtc"]=DateTime.UtcNow.ToString("o"));}finally{if(zip!=null)Array.Clear(zip,0,zip.Length);if(envelope!=null)Array.Clear(envelope,0,envelope.Length);}}
/// <summary>
/// The id must parse as a GUID and is resent in its canonical form. Decryption uses the code passed
/// in, not the saved one.
/// </summary>
public byte[] Download(string id,string code){Guid parsed;if(!Guid.TryParse(id,out parsed))throw new InvalidDataException("Invalid backup identifier.");return CloudBackupCrypto.Decrypt(Request("backups/"+parsed.ToString(),HttpMethod.Get),code,Account);}
public void Dispose(){http.Dispose();}}
/// <summary>
/// MaximumEnvelope caps both uploads and downloaded replies. NewCode formats 32 random bytes as 64
/// uppercase hex digits in eight dash-joined groups of eight.
/// </summary>
public static class CloudBackupCrypto{public const int MaximumEnvelope=10*1024*1024;public static string NewCode(){var b=new byte[32];using(var r=RandomNumberGenerator.Create())r.GetBytes(b);return Format(b);}static string Format(byte[] b){var h=BitConverter.ToString(b).Replace("-","");return string.Join("-",Enumerable.Range(0,8).Select(n=>h.Substring(n*8,8)));}
/// <summary>
/// Dashes, spaces and line breaks are ignored; exactly 64 hex digits in either case must remain, or
/// the code is rejected.
/// </summary>
static byte[] Parse(string code){var h=(code??"").Replace("-","").Replace(" ","").Replace("\r","").Replace("\n","");if(h.Length!=64||h.Any(c=>!Uri.IsHexDigit(c)))throw new InvalidDataException("Enter all eight groups of your recovery code.");return Enumerable.Range(0,32).Select(n=>Convert.ToByte(h.Substring(n*2,2),16)).ToArray();}
/// <summary>
/// Parsing then formatting gives one canonical spelling, and the decoded key bytes are zeroed
/// afterwards.
/// </summary>
public static string Normalize(string code){var key=Parse(code);try{return Format(key);}finally{Array.Clear(key,0,key.Length);}}
/// <summary>
/// Each purpose gets its own 32-byte key: HMAC-SHA256 keyed by the code over
/// "DailyMedsVitals/backup/v1/&lt;purpose&gt;/&lt;account&gt;". The same code therefore gives
/// different keys for different accounts. Accounts that are empty or longer than 128 characters are
/// refused.
/// </summary>
static byte[] Key(string code,string account,string purpose){if(String.IsNullOrWhiteSpace(account)||account.Length>128)throw new InvalidDataException("A signed-in backup account is required.");var master=Parse(code);try{using(var h=new HMACSHA256(master))return h.ComputeHash(Encoding.UTF8.GetBytes("DailyMedsVitals/backup/v1/"+purpose+"/"+account));}finally{Array.Clear(master,0,master.Length);}}
/// <summary>
/// The key id is the "identifier" key as 64 lowercase hex characters.
/// </summary>
public static string KeyId(string code,string account){var k=Key(code,account,"identifier");try{return BitConverter.ToString(k).Replace("-","").ToLowerInvariant();}finally{Array.Clear(k,0,k.Length);}}
/// <summary>
/// Envelope layout is "DMV1" (4 bytes), IV (16), AES-256-CBC ciphertext, then a 32-byte HMAC over
/// everything before it. The 68-byte allowance keeps the result within the cap: a 10,485,692-byte
/// plaintext pads to 10,485,696 bytes of ciphertext, giving a 10,485,748-byte envelope.
/// </summary>
public static byte[] Encrypt(byte[] plain,string code,string account){if(plain==null||plain.Length>MaximumEnvelope-68)throw new InvalidDataException("Backup exceeds the supported upload size; local data is unchanged.");byte[] encryption=Key(code,account,"encryption"),authentication=Key(code,account,"authentication");try{using(var aes=Aes.Create()){aes.KeySize=256;aes.Key=encryption;aes.Mode=CipherMode.CBC;aes.Padding=PaddingMode.PKCS7;aes.GenerateIV();byte[] cipher;using(var e=aes.CreateEncryptor())cipher=e.TransformFinalBlock(plain,0,plain.Length);var body=new byte[20+cipher.Length];Encoding.ASCII.GetBytes("DMV1").CopyTo(body,0);aes.IV.CopyTo(body,4);cipher.CopyTo(body,20);using(var mac=new HMACSHA256(authentication)){var tag=mac.ComputeHash(body);var envelope=new byte[body.Length+32];body.CopyTo(envelope,0);tag.CopyTo(envelope,body.Length);return envelope;}}}finally{Array.Clear(encryption,0,encryption.Length);Array.Clear(authentication,0,authentication.Length);}}
/// <summary>
/// 68 bytes is the smallest envelope: 4 + 16 + one 16-byte block + 32. The ciphertext length (total
/// minus 52) must be a multiple of 16. The tag is checked before any decryption, XOR-accumulating
/// all 32 bytes so the loop runs fully whatever byte differs; a wrong code and a damaged file give
/// the same error.
/// </summary>
public static byte[] Decrypt(byte[] envelope,string code,string account){if(envelope==null||envelope.Length<68||envelope.Length>MaximumEnvelope||(envelope.Length-52)%16!=0||Encoding.ASCII.GetString(envelope,0,4)!="DMV1")throw new InvalidDataException("Unsupported or damaged encrypted backup.");byte[] encryption=Key(code,account,"encryption"),authentication=Key(code,account,"authentication");try{byte[] expected;using(var mac=new HMACSHA256(authentication))expected=mac.ComputeHash(envelope,0,envelope.Length-32);int diff=0;for(int i=0;i<32;i++)diff|=expected[i]^envelope[envelope.Length-32+i];if(diff!=0)throw new InvalidDataException("Recovery code is incorrect or the backup was damaged. No local records were changed.");using(var aes=Aes.Create()){aes.KeySize=256;aes.Key=encryption;aes.IV=envelope.Skip(4).Take(16).ToArray();aes.Mode=CipherMode.CBC;aes.Padding=PaddingMode.PKCS7;using(var d=aes.CreateDecryptor())return d.TransformFinalBlock(envelope,20,envelope.Length-52);}}finally{Array.Clear(encryption,0,encryption.Length);Array.Clear(authentication,0,authentication.Length);}}}}
