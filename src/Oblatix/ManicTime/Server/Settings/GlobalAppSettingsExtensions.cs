using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server
{
    public static class GlobalAppSettingsExtensions
    {
        public static string AuthenticationType(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("authenticationType");

        public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("multitenancy.enabled");

        /// <summary>
        /// A missing setting reads as an empty list.
        /// </summary>
        public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot snapshot)
            => snapshot.Get<List<CustomWorkTime>>("workTime.customWorkTime") ?? new List<CustomWorkTime>();

        /// <summary>
        /// Only customWorkTime inside the workTime object is replaced; its other keys are kept.
        /// </summary>
        public static void SetWorkTimeCustomWorkTime(this GlobalAppSettings.Updater updater, List<CustomWorkTime> customWorkTimes)
        {
            var workTime = updater.Get<JObject>("workTime") ?? new JObject();
            workTime["customWorkTime"] = JArray.FromObject(customWorkTimes);
            updater.Set("workTime", workTime);
        }
    }
}

namespace Oblatix.ManicTime.Server.Settings
{
    /// <summary>
    /// A user's own working hours per day, in place of the default ones.
    /// </summary>
    public record CustomWorkTime(int UserId, decimal HoursPerDay);

    public static class UserSettingsExtensions
    {
        /// <summary>
        /// Removes the user's e-mail reports, and the reports that have expired.
        /// </summary>
        public static void CollectUserEmailReportGarbage(this GlobalAppSettings.Updater updater, int userId, ILogger logger, TimeProvider timeProvider)
        {
            // Without any reports nothing is written or logged.
            var reports = updater.Get<JArray>("emailReports");
            if (reports == null)
                return;
            var now = timeProvider.GetUtcNow();
            // A report goes if it belongs to the user or its expiresUtc is past. A report without
            // expiresUtc is kept unless it is the user's, because the comparison with null is
            // false.
            var kept = reports.Where(a => (int?)a["userId"] != userId && !((DateTimeOffset?)a["expiresUtc"] < now)).ToArray();
            updater.Set("emailReports", new JArray(kept));
            // The count covers both the user's reports and expired ones.
            logger.LogInformation("Removed {Count} e-mail reports", reports.Count - kept.Length);
        }
    }
}
