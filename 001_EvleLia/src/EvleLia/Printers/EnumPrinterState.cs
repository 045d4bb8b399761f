namespace EvleLia.Printers
{
    /// <summary>
    /// Printer state as GetState reports it; ServicePrinter returns its int as "state".
    /// </summary>
    public enum EnumPrinterState
    {
        PRINTER_STATE_OK,
        PRINTER_STATE_UNDEFINED,
        PRINTER_STATE_NO_PAPER,
        PRINTER_STATE_COVER_OPENED,
        PRINTER_STATE_CUTTER_ERROR,
        PRINTER_STATE_POWER_SUPPLY_ERROR,
        PRINTER_STATE_HEAD_TEMPERATURE_ERROR,
    }
}
