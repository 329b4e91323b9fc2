/*
 * Reads the cloud backup settings from a JSON file in the application's base folder and returns
 * them only if they pass every check. The endpoint must be an absolute https URL with path "/" or
 * "/api" and no query, fragment or user info. The API key must not be blank, and the channel must
 * equal CloudBackupBuild.Channel. Endpoint and key must not contain "CONFIGURE-", and the endpoint
 * must not contain "beta".
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ValmeTix.DailyMedsVitals
{
    /// <summary>Cloud backup service configuration read from the application folder.</summary>
    public sealed class CloudBackupConfig
    {
        public string Endpoint;
        public string ApiKey;
        public string Channel;
        public string CheckoutEndpoint;

        public static CloudBackupConfig Read()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cloud-backup-service.json");
            if (!File.Exists(path)) throw new InvalidOperationException("Cloud backup is not connected yet. Local backups remain available.");
            Dictionary<string, object> value = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            CloudBackupConfig config = new CloudBackupConfig
            {
                Endpoint = Store.Text(value, "endpoint").TrimEnd('/'),
                ApiKey = Store.Text(value, "firebaseApiKey"),
                CheckoutEndpoint = Store.Text(value, "checkoutEndpoint")
            };
            config.Channel = Store.Text(value, "channel");
            Uri uri;
            // The && binds tighter than ||, so the path test fails only when the path is neither
            // "/" nor "/api".
            if (!Uri.TryCreate(config.Endpoint, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.AbsolutePath != "/" && uri.AbsolutePath != "/api" || uri.Query != "" || uri.Fragment != "" || uri.UserInfo != "" || string.IsNullOrWhiteSpace(config.ApiKey)) throw new InvalidDataException("Backup service configuration is invalid.");
            if (config.Channel != CloudBackupBuild.Channel) throw new InvalidDataException("Backup service channel does not match this app.");
            // Both checks ignore case and search the whole endpoint, so "beta" anywhere in the
            // host name or path also rejects the configuration.
            if (config.Endpoint.IndexOf("CONFIGURE-", StringComparison.OrdinalIgnoreCase) >= 0 || config.ApiKey.IndexOf("CONFIGURE-", StringComparison.OrdinalIgnoreCase) >= 0 || config.Endpoint.IndexOf("beta", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new InvalidDataException("Production cloud backup is not configured. Local records remain available.");
            return config;
        }
    }
}
