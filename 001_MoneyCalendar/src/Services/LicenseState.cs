/*
 * License states: free, pro, or expired.
 */
namespace Money_Calendar.Services;

public enum LicenseState { Free, Pro, Expired }
