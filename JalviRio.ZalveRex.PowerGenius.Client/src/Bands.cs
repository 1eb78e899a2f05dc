/*
 * Bands the device can be set to or report. Each member's integer value is what goes over the
 * wire: SetBand sends it and ProcessStatus casts the reported bandA number back to this enum.
 */
namespace JalviRio.ZalveRex.PowerGenius.Client
{
    using System.ComponentModel;
    public enum Bands
    {
        [Description("0")] Band_None = 0,
        [Description("1.8")] Band_160m = 160,
        [Description("3.5")] Band_80m = 80,
        [Description("5")] Band_60m = 60,
        [Description("7")] Band_40m = 40,
        [Description("10")] Band_30m = 30,
        [Description("14")] Band_20m = 20,
        [Description("18")] Band_17m = 17,
        [Description("21")] Band_15m = 15,
        [Description("24")] Band_12m = 12,
        [Description("28")] Band_10m = 10,
        [Description("50")] Band_6m = 6
    }
}
