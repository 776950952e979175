/*
 * Maps each UoM value to the short label shown in the UI: EA becomes "ea", fl_oz becomes "fl oz",
 * and any value not listed falls back to its enum name.
 */
using LarderApp.Core.Models;

namespace LarderApp.MAUI.Converters;

public static class UoMDisplay
{
    public static string Abbreviate(UoM unit) => unit switch
    {
        UoM.EA => "ea",
        UoM.g => "g",
        UoM.kg => "kg",
        UoM.L => "L",
        UoM.mL => "mL",
        UoM.oz => "oz",
        UoM.lb => "lb",
        UoM.cup => "cup",
        UoM.tbsp => "tbsp",
        UoM.tsp => "tsp",
        UoM.fl_oz => "fl oz",
        UoM.pt => "pt",
        UoM.qt => "qt",
        UoM.gal => "gal",
        _ => unit.ToString()
    };
}
