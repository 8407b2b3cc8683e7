/*
 * Theme choices: follow the system, light, or dark.
 */
namespace Money_Calendar.Services;

public enum AppTheme { System, Light, Dark }
