// The tray's user-facing text.

using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;

namespace VelneVel.Tray.Core;

/// Display strings for the tray, resolved from the `Resources.Strings` resources
/// and their satellites.
///
/// When `Culture` is null, lookups use the current UI culture and formatting
/// uses the current culture.
public static class Strings
{
    /// <summary>
    /// Process-wide, and read again on every lookup, so setting it changes the text of the next
    /// property read. Strings already handed to the UI keep their old language until they are read
    /// again.
    /// </summary>
    public static CultureInfo? Culture { get; set; }

    /// <summary>
    /// ResourceManager searches from the requested culture through its parent cultures down to the
    /// neutral resources. If no level has the key, GetString returns null and the key itself is
    /// returned, so a missing entry shows up as, for example, "PairingTitle" instead of an empty
    /// label.
    /// </summary>
    public static string Get(string key) => Manager.GetString(key, Culture) ?? key;

    /// <summary>
    /// Two cultures are in play here. The template comes from Get, which uses Culture or the
    /// current UI culture, while numbers and dates in args are formatted with Culture or the
    /// current culture. If the key is missing, the template is the bare key with no placeholders,
    /// so the args are dropped. A template naming {2} with only two args throws FormatException.
    /// Braces inside an argument are not parsed; only those in the template are.
    /// </summary>
    public static string Format(string key, params object?[] args)
        => string.Format(Culture ?? CultureInfo.CurrentCulture, Get(key), args);

    /// <summary>
    /// The base name must match the embedded name of the neutral resources, and satellite
    /// assemblies for other cultures are located relative to this same assembly. Static
    /// initializers run in textual order, but nothing here reads Manager during initialization, so
    /// its position after Culture and Get does not matter.
    /// </summary>
    private static readonly ResourceManager Manager =
        new("VelneVel.Tray.Core.Resources.Strings", typeof(Strings).Assembly);

    /// Every key the UI reads.
    public static IReadOnlyList<string> Keys { get; } =
    [
        "StateRunning",
        "StateStarting",
        "StateStopped",
        "StateNeedsAttention",
        "DetailRunning",
        "DetailPreparing",
        "DetailNoFolders",
        "DetailStopped",
        "DetailStartFailed",
        "DetailPortInUse",
        "DetailFolderMissing",
        "ActionRestart",

        "SectionDevices",
        "DevicesEmpty",
        "DevicesHint",
        "DevicePairedOn",
        "DeviceDisconnect",
        "DeviceDisconnectConfirm",
        "DeviceDisconnectMessage",
        "DeviceDisconnected",
        "DeviceDisconnectFailed",

        "SectionFolders",
        "FoldersEmpty",
        "FoldersFooter",
        "ActionAddFolder",
        "ActionRemoveFolder",
        "FolderRemoveConfirm",
        "FolderRemoveMessage",
        "FolderRemoved",
        "FolderAdded",
        "FolderAlreadyShared",
        "FolderInsideShared",
        "FolderContainsShared",
        "FolderNotFound",
        "FolderDriveRoot",
        "FolderPickerDescription",
        "FolderDocuments",
        "FolderDesktop",
        "FolderDownloads",

        "ActionConnectIPhone",
        "PairingTitle",
        "PairingInstructions",
        "PairingWaiting",
        "PairingConnected",
        "PairingExpired",
        "PairingNotRunning",
        "PairingFailed",
        "PairingNew",
        "PairingCopy",
        "PairingCopied",

        "ActionSettings",
        "SettingsTitle",
        "SettingsGeneral",
        "SettingsStartAtSignIn",
        "SettingsStartAtSignInOff",
        "SettingsPreventSleep",
        "SettingsPreventSleepHint",
        "SettingsFirewall",
        "SettingsFirewallHint",
        "FirewallAdded",
        "FirewallCancelled",
        "FirewallFailed",
        "SettingsCheckUpdates",
        "UpdatesComingSoon",
        "SettingsShowLogs",
        "SettingsVersion",

        "ActionQuit",
        "QuitConfirm",
        "QuitMessage",
        "ActionOpen",
        "ActionCancel",

        "ActionContinue",
        "ActionDone",
        "ActionLater",
        "ActionBack",
        "ActionGetStarted",
        "ActionOtherFolder",
        "WelcomeTitle",
        "WelcomeBody",
        "WelcomeFoldersTitle",
        "WelcomeFoldersBody",
        "WelcomeStartTitle",
        "WelcomeStartBody",
        "WelcomeStartToggle",
        "WelcomeConnectTitle",
        "WelcomeGetApp",
        "WelcomeGetAppHint",
        "WelcomeScanPair",
        "WelcomeScanPairHint",
        "WelcomeStep",

        "TrayTooltipSharing",
        "TrayTooltipAttention",
        "TrayTooltipStopped",
        "NotifyStillRunning",
        "NotifyNeedsAttention",
    ];

    /// <summary>
    /// Every member below calls Get or Format on each read, with no caching, and repeats its key as
    /// a literal. Adding a string therefore means adding a resource entry, an entry in Keys and a
    /// member here, all spelled the same.
    /// </summary>
    public static string StateRunning => Get("StateRunning");
    public static string StateStarting => Get("StateStarting");
    public static string StateStopped => Get("StateStopped");
    public static string StateNeedsAttention => Get("StateNeedsAttention");

    /// <summary>
    /// Arguments are typed object so callers can pass any value. An int count of 3 goes through
    /// string.Format and, under a plain {0} placeholder, appears as "3".
    /// </summary>
    public static string DetailRunning(object count) => Format("DetailRunning", count);
    public static string DetailPreparing => Get("DetailPreparing");
    public static string DetailNoFolders => Get("DetailNoFolders");
    public static string DetailStopped => Get("DetailStopped");
    /// <summary>
    /// The message is inserted as an argument, so an exception text containing braces is shown as
    /// it is and is not read as a placeholder.
    /// </summary>
    public static string DetailStartFailed(object message) => Format("DetailStartFailed", message);
    /// <summary>
    /// A numeric port is formatted with the chosen culture, so a placeholder with a number format
    /// such as {0:N0} would add group separators, while a plain {0} keeps only digits.
    /// </summary>
    public static string DetailPortInUse(object port) => Format("DetailPortInUse", port);
    public static string DetailFolderMissing(object folder) => Format("DetailFolderMissing", folder);
    public static string ActionRestart => Get("ActionRestart");

    public static string SectionDevices => Get("SectionDevices");
    public static string DevicesEmpty => Get("DevicesEmpty");
    public static string DevicesHint => Get("DevicesHint");
    /// <summary>
    /// A DateTime or DateTimeOffset passed here is rendered in Culture's date style unless the
    /// template's placeholder gives its own format string.
    /// </summary>
    public static string DevicePairedOn(object date) => Format("DevicePairedOn", date);
    public static string DeviceDisconnect => Get("DeviceDisconnect");
    /// <summary>
    /// The name is inserted as passed, without trimming, quoting or checks, and a null argument
    /// becomes an empty string under string.Format.
    /// </summary>
    public static string DeviceDisconnectConfirm(object name) => Format("DeviceDisconnectConfirm", name);
    public static string DeviceDisconnectMessage => Get("DeviceDisconnectMessage");
    public static string DeviceDisconnected(object name) => Format("DeviceDisconnected", name);
    public static string DeviceDisconnectFailed => Get("DeviceDisconnectFailed");

    public static string SectionFolders => Get("SectionFolders");
    public static string FoldersEmpty => Get("FoldersEmpty");
    public static string FoldersFooter => Get("FoldersFooter");
    public static string ActionAddFolder => Get("ActionAddFolder");
    public static string ActionRemoveFolder => Get("ActionRemoveFolder");
    public static string FolderRemoveConfirm(object name) => Format("FolderRemoveConfirm", name);
    public static string FolderRemoveMessage => Get("FolderRemoveMessage");
    public static string FolderRemoved(object name) => Format("FolderRemoved", name);
    public static string FolderAdded(object name) => Format("FolderAdded", name);
    public static string FolderAlreadyShared(object name) => Format("FolderAlreadyShared", name);
    public static string FolderInsideShared(object name) => Format("FolderInsideShared", name);
    public static string FolderContainsShared(object name) => Format("FolderContainsShared", name);
    public static string FolderNotFound(object path) => Format("FolderNotFound", path);
    public static string FolderDriveRoot => Get("FolderDriveRoot");
    public static string FolderPickerDescription => Get("FolderPickerDescription");
    public static string FolderDocuments => Get("FolderDocuments");
    public static string FolderDesktop => Get("FolderDesktop");
    public static string FolderDownloads => Get("FolderDownloads");

    public static string ActionConnectIPhone => Get("ActionConnectIPhone");
    public static string PairingTitle => Get("PairingTitle");
    public static string PairingInstructions => Get("PairingInstructions");
    /// <summary>
    /// Whatever type the caller passes for time is formatted through its own ToString with Culture,
    /// so the displayed form depends on that type and on the template's placeholder.
    /// </summary>
    public static string PairingWaiting(object time) => Format("PairingWaiting", time);
    public static string PairingConnected(object name) => Format("PairingConnected", name);
    public static string PairingExpired => Get("PairingExpired");
    public static string PairingNotRunning => Get("PairingNotRunning");
    public static string PairingFailed(object message) => Format("PairingFailed", message);
    public static string PairingNew => Get("PairingNew");
    public static string PairingCopy => Get("PairingCopy");
    public static string PairingCopied => Get("PairingCopied");

    public static string ActionSettings => Get("ActionSettings");
    public static string SettingsTitle => Get("SettingsTitle");
    public static string SettingsGeneral => Get("SettingsGeneral");
    public static string SettingsStartAtSignIn => Get("SettingsStartAtSignIn");
    public static string SettingsStartAtSignInOff => Get("SettingsStartAtSignInOff");
    public static string SettingsPreventSleep => Get("SettingsPreventSleep");
    public static string SettingsPreventSleepHint => Get("SettingsPreventSleepHint");
    public static string SettingsFirewall => Get("SettingsFirewall");
    public static string SettingsFirewallHint => Get("SettingsFirewallHint");
    public static string FirewallAdded => Get("FirewallAdded");
    public static string FirewallCancelled => Get("FirewallCancelled");
    /// <summary>
    /// As with PairingFailed and DetailStartFailed, the error text is placed into the localized
    /// template, so only the surrounding words are translated.
    /// </summary>
    public static string FirewallFailed(object message) => Format("FirewallFailed", message);
    public static string SettingsCheckUpdates => Get("SettingsCheckUpdates");
    public static string UpdatesComingSoon => Get("UpdatesComingSoon");
    public static string SettingsShowLogs => Get("SettingsShowLogs");
    /// <summary>
    /// The version object is formatted with Culture, so a Version value shows its own dotted form,
    /// while a plain number would follow the culture's rules.
    /// </summary>
    public static string SettingsVersion(object version) => Format("SettingsVersion", version);

    public static string ActionQuit => Get("ActionQuit");
    public static string QuitConfirm => Get("QuitConfirm");
    public static string QuitMessage => Get("QuitMessage");
    public static string ActionOpen => Get("ActionOpen");
    public static string ActionCancel => Get("ActionCancel");

    public static string ActionContinue => Get("ActionContinue");
    public static string ActionDone => Get("ActionDone");
    public static string ActionLater => Get("ActionLater");
    public static string ActionBack => Get("ActionBack");
    public static string ActionGetStarted => Get("ActionGetStarted");
    public static string ActionOtherFolder => Get("ActionOtherFolder");
    public static string WelcomeTitle => Get("WelcomeTitle");
    public static string WelcomeBody => Get("WelcomeBody");
    public static string WelcomeFoldersTitle => Get("WelcomeFoldersTitle");
    public static string WelcomeFoldersBody => Get("WelcomeFoldersBody");
    public static string WelcomeStartTitle => Get("WelcomeStartTitle");
    /// <summary>
    /// The app name is passed as an argument, so translations need not contain it, and one template
    /// serves whatever name the caller passes.
    /// </summary>
    public static string WelcomeStartBody(object appName) => Format("WelcomeStartBody", appName);
    public static string WelcomeStartToggle => Get("WelcomeStartToggle");
    public static string WelcomeConnectTitle => Get("WelcomeConnectTitle");
    public static string WelcomeGetApp => Get("WelcomeGetApp");
    public static string WelcomeGetAppHint => Get("WelcomeGetAppHint");
    public static string WelcomeScanPair => Get("WelcomeScanPair");
    public static string WelcomeScanPairHint(object appName) => Format("WelcomeScanPairHint", appName);
    /// <summary>
    /// Placeholder {0} is current and {1} is total, in that order. WelcomeStep(2, 3) with a
    /// template such as "{0} / {1}" gives "2 / 3", and a translation may reorder the placeholders
    /// without any code change.
    /// </summary>
    public static string WelcomeStep(object current, object total) => Format("WelcomeStep", current, total);

    /// <summary>
    /// Tooltip and notification text takes no arguments, so any value needed in it must already be
    /// part of the translated resource.
    /// </summary>
    public static string TrayTooltipSharing => Get("TrayTooltipSharing");
    public static string TrayTooltipAttention => Get("TrayTooltipAttention");
    public static string TrayTooltipStopped => Get("TrayTooltipStopped");
    public static string NotifyStillRunning => Get("NotifyStillRunning");
    public static string NotifyNeedsAttention => Get("NotifyNeedsAttention");
}
