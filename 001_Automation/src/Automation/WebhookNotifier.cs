using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using DrataVel.Services;
using Messages;
namespace Automation;

/// <summary>Posts CAPTCHA, disconnect and death alerts to a Discord webhook with a 2-minute per-kind cooldown.</summary>
public sealed class WebhookNotifier
{
    /// <summary>Alert kind used for the per-kind cooldown.</summary>
    public enum AlertKind
    {
        /// <summary>No cooldown (default).</summary>
        None,
        /// <summary>CAPTCHA detected.</summary>
        Captcha,
        /// <summary>Disconnect.</summary>
        Disconnect,
        /// <summary>Disconnected.</summary>
        Disconnected,
        /// <summary>Death.</summary>
        Died
    }
    private static readonly HttpClient Http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(10.0)
    };
    private readonly Dictionary<AlertKind, DateTime> lastSent = [];
    private static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(2.0);
    private Settings settings;

    /// <summary>Validates a Discord webhook URL (HTTPS, known hosts, webhook path).</summary>
    public static bool IsAllowedWebhookUrl(string url)
    {
        var allowed = Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
        if (allowed)
        {
            var host = uri.Host;
            if (host != Strings.fX() && host != Strings.fx() && host != Strings.fY() && host != Strings.fy())
            {
                allowed = false;
            }
        }

        return allowed && uri.AbsolutePath.StartsWith(Strings.fZ(), StringComparison.Ordinal);
    }

    /// <summary>Constructs the notifier with access to the object holding current user settings.</summary>
    public WebhookNotifier(Settings settings)
    {
        this.settings = settings;
    }

    /// <summary>Posts alert text to the configured profile webhook, applying cooldown.</summary>
    public async Task<bool> SendAsync(AlertKind kind, string message)
    {
        bool enabled;
        switch (kind)
        {
        case AlertKind.Captcha:
            enabled = settings.AlertCaptcha;
            break;
        case AlertKind.Disconnected:
        case AlertKind.Disconnect:
            enabled = settings.AlertDisconnect;
            break;
        case AlertKind.Died:
            enabled = settings.AlertDied;
            break;
        default:
            enabled = true;
            break;
        }
        if (!enabled)
        {
            return false;
        }

        var webhookUrl = settings.DiscordWebhook?.Trim();
        if (!IsAllowedWebhookUrl(webhookUrl))
        {
            return false;
        }

        lock (lastSent)
        {
            if (kind != AlertKind.None && lastSent.TryGetValue(kind, out var sentAt) && DateTime.UtcNow - sentAt < Cooldown)
            {
                return false;
            }

            lastSent[kind] = DateTime.UtcNow;
        }

        var text = Strings.mg() + (DrataVel.App.ProfileName ?? Strings.bZ()) + Strings.mH() + DateTime.Now.ToString(Strings.mh()) + Strings.mI() + message;
        try
        {
            var payload = new { content = text, username = Strings.bZ() };
            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, Strings.mi());
            using var response = await Http.PostAsync(webhookUrl, content);
            if (response.IsSuccessStatusCode)
            {
                if (kind != AlertKind.None)
                {
                    Logger.Write(Strings.mJ() + kind.ToString().ToLowerInvariant() + Strings.Dj());
                }

                return true;
            }
            Logger.WriteWithPrefix($"Discord alert send failed ({(int)response.StatusCode}).");
        }
        catch (Exception ex)
        {
            Logger.WriteWithPrefix(Strings.mk() + ex.GetType().Name + Strings.mL());
        }

        return false;
    }
}
