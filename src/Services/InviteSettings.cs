using System;
using System.Security.Cryptography;

namespace MinecraftConnectTool.Services;

/// <summary>
/// The invite settings that PanelInviteEdit saves, and the hint code (提示码) they give a new room.
/// </summary>
public static class InviteSettings
{
    /// <summary>The code update modes, as indexes of the panel's list.</summary>
    public const int EachStart = 0, Daily = 1, Permanent = 2, Custom = 3;

    /// <summary>The mark at the end of a permanent code.</summary>
    public const string PermanentMark = "FO";

    public static int CodeUpdateMode
    {
        get => SettingsService.Get("CodeUpdateMode", EachStart);
        set => SettingsService.Set("CodeUpdateMode", value);
    }

    public static string CustomCode
    {
        get => SettingsService.Get("CustomCode", "");
        set => SettingsService.Set("CustomCode", value);
    }

    public static bool UseCustomPort
    {
        get => SettingsService.Get("UseCustomPort", false);
        set => SettingsService.Set("UseCustomPort", value);
    }

    /// <summary>0 while no port has been saved.</summary>
    public static int CustomPort
    {
        get => SettingsService.Get("CustomPort", 0);
        set => SettingsService.Set("CustomPort", value);
    }

    public static bool IsCustomCodeInForce => CodeUpdateMode == Custom && CustomCode.Length > 0;

    public static bool IsCustomPortInForce => UseCustomPort && CustomPort is >= 1 and <= 65535;

    /// <summary>
    /// The code for a new room: a new one each time, the same one all day, one permanent code
    /// kept for good, or the custom code.
    /// </summary>
    public static string NextHintCode(int mode, string customCode)
    {
        switch (mode)
        {
            case Daily:
                string today = DateTime.Today.ToString("yyyy-MM-dd");
                if (SettingsService.Get("DailyCodeDate", "") != today)
                {
                    SettingsService.Set("DailyCode", RandomCode());
                    SettingsService.Set("DailyCodeDate", today);
                }
                return SettingsService.Get("DailyCode", "");
            case Permanent:
                string code = SettingsService.Get("PermanentCode", "");
                if (code.Length == 0)
                {
                    code = RandomCode() + PermanentMark;
                    SettingsService.Set("PermanentCode", code);
                }
                return code;
            case Custom when customCode.Length > 0:
                return customCode;
            default:
                return RandomCode();
        }
    }

    private static string RandomCode() => RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8");
}
