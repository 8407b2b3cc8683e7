/*
 * Export file formats: CSV or QFX.
 */
namespace Money_Calendar.ViewModels;

public enum ExportFormat { Csv, Qfx }
