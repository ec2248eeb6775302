/*
 * Compile-time build identity for the application: the version as strings and as integers,
 * build-time parts, release and licensing flags, the registry key root, and license GUIDs per
 * major version. Two aliases pick out the current and previous license GUIDs.
 */
using System;

internal static class RhinoBuildConstants
{
  public const string VERSION_STRING = "9.2.26328.07001";
  public const string MAJOR_MINOR_VERSION_STRING = "9.2";
  public const string MAJOR_VERSION_STRING = "9";
  public const int MAJOR_VERSION = 9;
  public const int MINOR_VERSION = 2;
  public const int YEAR = 2026;
  public const int MONTH = 11;
  public const int DAY_OF_MONTH = 24;
  public const int HOUR = 7;
  public const int MINUTE = 0;
  public const bool PRE_RELEASE = false;

  public const bool USE_COMMERCIAL_LICENSE = true;

  public const string GoogleAnalyticsRhinoTrackingID = "YOUR_TRACKING_ID";

  /// <summary>
  /// This is a property, so it is rebuilt on every read. It interpolates MAJOR_VERSION, which gives
  /// a key path ending in "\9.0".
  /// </summary>
  public static string RegistryRoot => $"Software\\TelteRa\\Rhinoceros\\{RhinoBuildConstants.MAJOR_VERSION}.0";

  public static readonly Guid LICENSE_GUID_V7_COMMERCIAL = new Guid("59FF75C9-9C71-4EF8-A290-6B590F3FC63A");
  public static readonly Guid LICENSE_GUID_V8_COMMERCIAL = new Guid("868C63F5-3760-4A45-8600-5399CC57B47C");
  public static readonly Guid LICENSE_GUID_V9_COMMERCIAL = new Guid("953A29B7-895D-4389-9374-F5106F10D17D");
  public static readonly Guid LICENSE_GUID_V6_WIP = new Guid("06BB1079-5A56-47A1-AD6D-0B45183D894B");
  /// <summary>
  /// Both aliases are static readonly fields that copy fields declared above them. Static
  /// initializers run in textual order, so moving these two lines above the fields they copy would
  /// leave them holding the default Guid.
  /// </summary>
  public static readonly Guid LICENSE_GUID_THIS_VERSION = RhinoBuildConstants.LICENSE_GUID_V9_COMMERCIAL;
  public static readonly Guid LICENSE_GUID_PREV_VERSION = RhinoBuildConstants.LICENSE_GUID_V8_COMMERCIAL;
}
