/*
 * Runs a single test and turns the outcome into a HardwareTestResult. An unsupported test gets an
 * UnableToVerify result without being run. A supported test runs either in the isolated worker or
 * in process, and cancellation and other exceptions thrown while it runs become Cancelled or
 * InternalToolFailure results instead of escaping.
 */
namespace AlleVex.Core.HardwareValidation;

public sealed class TestExecutionEngine
{
    /// <summary>
    /// Used only when the options ask for an isolated worker.
    /// </summary>
    private readonly IsolatedValidationWorkerRunner _worker = new();

    public async Task<HardwareTestResult> ExecuteTestAsync(
        IHardwareValidationTest test,
        HardwareTestContext context,
        IProgress<HardwareTestProgress> progress,
        CancellationToken cancellationToken)
    {
        // Called before the try block, so an exception thrown by the check itself reaches the
        // caller rather than becoming a result.
        var compatibility = await test.CheckCompatibilityAsync(cancellationToken);
        if (!compatibility.IsSupported)
        {
            // UnableToVerify lets the coordinator continue with the next test. The compatibility
            // reason is kept both as the observed value and as the description.
            return new HardwareTestResult
            {
                TestId = test.TestId,
                DisplayName = test.DisplayName,
                Component = test.Component,
                StartedAt = DateTime.Now,
                EndedAt = DateTime.Now,
                ConfigurationId = context.Options.ConfigurationId,
                Status = HardwareTestStatus.UnableToVerify,
                Classification = HardwareFindingClassification.UnableToVerify,
                Confidence = 0,
                Workload = "Compatibility check",
                Intensity = "None",
                Evidence =
                {
                    new HardwareEvidence
                    {
                        // A new GUID keeps evidence ids distinct when the same test is checked
                        // more than once.
                        EvidenceId = $"compat-{test.TestId}-{Guid.NewGuid():N}",
                        Timestamp = DateTime.Now,
                        Source = "CompatibilityCheck",
                        Component = test.Component,
                        TestId = test.TestId,
                        Kind = HardwareEvidenceKind.Observed,
                        Severity = HardwareEvidenceSeverity.Info,
                        Reliability = 1,
                        ObservedValue = compatibility.Reason,
                        ExpectedValue = "Supported validation backend",
                        SessionId = context.SessionId,
                        ConfigurationId = context.Options.ConfigurationId,
                        Description = compatibility.Reason
                    }
                }
            };
        }

        try
        {
            // The worker receives the same test, context, progress and token as the in-process
            // path.
            if (context.Options.RequireIsolatedWorker)
            {
                return await _worker.RunAsync(test, context, progress, cancellationToken);
            }

            return await test.ExecuteAsync(context, progress, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // This handler must come before the general one, because C# rejects a catch for a
            // derived exception placed after its base. The result has no evidence, and both
            // timestamps are the time of the catch.
            return new HardwareTestResult
            {
                TestId = test.TestId,
                DisplayName = test.DisplayName,
                Component = test.Component,
                StartedAt = DateTime.Now,
                EndedAt = DateTime.Now,
                ConfigurationId = context.Options.ConfigurationId,
                Status = HardwareTestStatus.Cancelled,
                Classification = HardwareFindingClassification.UnableToVerify,
                CancellationReason = "User cancelled validation."
            };
        }
        catch (Exception ex)
        {
            // Any other exception becomes InternalToolFailure with confidence 0, which also ends
            // the session. When it is the strongest failing result, the coordinator reports it as
            // a tool problem rather than hardware instability.
            return new HardwareTestResult
            {
                TestId = test.TestId,
                DisplayName = test.DisplayName,
                Component = test.Component,
                StartedAt = DateTime.Now,
                EndedAt = DateTime.Now,
                ConfigurationId = context.Options.ConfigurationId,
                Status = HardwareTestStatus.InternalToolFailure,
                Classification = HardwareFindingClassification.InternalToolFailure,
                Confidence = 0,
                Evidence =
                {
                    new HardwareEvidence
                    {
                        // Only the exception's type name and message are kept; the stack trace is
                        // not recorded.
                        EvidenceId = $"internal-tool-failure-{Guid.NewGuid():N}",
                        Timestamp = DateTime.Now,
                        Source = test.TestId,
                        Component = test.Component,
                        TestId = test.TestId,
                        Kind = HardwareEvidenceKind.Observed,
                        Severity = HardwareEvidenceSeverity.Medium,
                        Reliability = 1,
                        ObservedValue = ex.GetType().Name,
                        ExpectedValue = "Validation tool completed",
                        SessionId = context.SessionId,
                        ConfigurationId = context.Options.ConfigurationId,
                        Description = "Internal validation tool failure: " + ex.Message
                    }
                }
            };
        }
    }
}
