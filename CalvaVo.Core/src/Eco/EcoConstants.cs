namespace CalvaVo.Core.Eco;

/// <summary>
/// Physical constants. Named rather than inlined so a grep for the constant finds every use.
/// </summary>
internal static class EcoConstants
{
    /// <summary>Boltzmann's constant in eV/K — the first input of the wear-out model.</summary>
    internal const double KB_EV_PER_K = 8.617333262e-05;
    /// <summary>Activation energy for wear-out. An assumption, not measured.</summary>
    internal const double ACTIVATION_ENERGY_EV = 0.7;
    /// <summary>35 °C — the temperature the acceleration is relative to.</summary>
    internal const double REFERENCE_KELVIN = 308.15;
    /// <summary>Windows default system timer period. While it runs the timer interrupt fires at 64 Hz.</summary>
    internal const double DEFAULT_TIMER_MS = 15.625;
    /// <summary>Energy of one idle wakeup on a typical laptop — one timer interrupt the CPU had to take.</summary>
    internal const double WAKEUP_COST_MW = 0.42;
    /// <summary>One LED bulb — the most recognisable unit a "how many?" claim can use.</summary>
    internal const double BULB_WATTS = 7.0;
    /// <summary>Grid carbon intensity, 242 g CO₂ per kWh.</summary>
    internal const double GRID_G_CO2_PER_KWH = 242.0;
    /// <summary>One tree's yearly offset.</summary>
    internal const double TREE_KG_CO2_PER_YEAR = 21.0;
}
