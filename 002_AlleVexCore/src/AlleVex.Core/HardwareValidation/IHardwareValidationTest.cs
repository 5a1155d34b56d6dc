/*
 * Contract for one hardware test: a fixed ID and display name, the component it covers, a
 * compatibility check, and an execution that reports progress and takes a cancellation token.
 */
namespace AlleVex.Core.HardwareValidation;

public interface IHardwareValidationTest
{
    string TestId { get; }
    string DisplayName { get; }
    HardwareComponent Component { get; }
    Task<TestCompatibilityResult> CheckCompatibilityAsync(CancellationToken token);
    Task<HardwareTestResult> ExecuteAsync(HardwareTestContext context, IProgress<HardwareTestProgress> progress, CancellationToken token);
}
