/*
 * Turns validation options into the ordered list of tests to run, either from explicit test ids
 * resolved through the catalog or from a set of components mapped to fixed test classes.
 */
namespace AlleVex.Core.HardwareValidation;

public sealed class TestPlanBuilder
{
    public IReadOnlyList<IHardwareValidationTest> Build(HardwareValidationOptions options)
    {
        var tests = new List<IHardwareValidationTest>();
        if (options.SelectedTestIds.Count > 0)
        {
            // Duplicates are dropped ignoring case and first-seen order is kept, but Create
            // matches ids exactly, so an id spelled in another case is skipped rather than run.
            foreach (var testId in options.SelectedTestIds.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var test = HardwareTestCatalog.Create(testId);
                if (test is not null)
                {
                    tests.Add(test);
                }
            }

            // Explicit ids win outright: Components and Profile are not consulted.
            return tests;
        }

        // Tests are added in the fixed order below, not in the order the components are listed,
        // and each component adds at most one test. Pcie, CpuCache and other components without a
        // branch here add nothing.
        var components = options.Components.Count > 0 ? options.Components : DefaultComponents(options.Profile);
        if (components.Contains(HardwareComponent.CpuCore))
        {
            tests.Add(new CpuValidationTest(CpuValidationMode.Comprehensive));
        }

        if (components.Contains(HardwareComponent.SystemRam))
        {
            tests.Add(new MemoryValidationTest());
        }

        if (components.Contains(HardwareComponent.Storage))
        {
            tests.Add(new StorageValidationTest());
        }

        if (components.Contains(HardwareComponent.GpuCore))
        {
            tests.Add(new GpuCoreValidationTest());
        }

        if (components.Contains(HardwareComponent.GpuVram))
        {
            tests.Add(new VramValidationTest());
        }

        if (components.Contains(HardwareComponent.Thermal))
        {
            tests.Add(new ThermalValidationTest());
        }

        // PowerDelivery is in no default profile, so this CPU-only load runs only when it is
        // listed in Components.
        if (components.Contains(HardwareComponent.PowerDelivery))
        {
            tests.Add(new PowerDeliveryValidationTest(PowerLoadMode.CpuOnly));
        }

        return tests;
    }

    /// <summary>
    /// Custom and any profile not listed return an empty list, which gives an empty plan when no
    /// components or ids are set.
    /// </summary>
    private static List<HardwareComponent> DefaultComponents(HardwareValidationProfile profile) => profile switch
    {
        HardwareValidationProfile.Quick =>
        [
            HardwareComponent.CpuCore, HardwareComponent.SystemRam, HardwareComponent.Storage,
            HardwareComponent.GpuCore, HardwareComponent.GpuVram, HardwareComponent.Thermal
        ],
        HardwareValidationProfile.Standard =>
        [
            HardwareComponent.CpuCore, HardwareComponent.SystemRam, HardwareComponent.Storage,
            HardwareComponent.GpuCore, HardwareComponent.GpuVram, HardwareComponent.Pcie, HardwareComponent.Thermal
        ],
        HardwareValidationProfile.Extended =>
        [
            HardwareComponent.CpuCore, HardwareComponent.CpuCache, HardwareComponent.SystemRam, HardwareComponent.Storage,
            HardwareComponent.GpuCore, HardwareComponent.GpuVram, HardwareComponent.Pcie, HardwareComponent.Thermal
        ],
        _ => []
    };
}
