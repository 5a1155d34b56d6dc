/*
 * Runs one validation session from start to finish. It captures a hardware baseline, builds the
 * test list from the options and runs each test in order through the execution engine. Afterwards
 * it scores the run, sets its primary assessment, builds a report and saves the run and report
 * together. While each test runs, an active-state record is written to storage and then marked
 * clean once the test returns, so a later session can tell that an earlier one stopped mid-test.
 * Each test's progress is rescaled into a percentage for the whole plan before it is forwarded.
 * The other public methods pass straight through to storage, the baseline service, the catalog or
 * the test.
 */
namespace AlleVex.Core.HardwareValidation;

public sealed class HardwareValidationCoordinator
{
    private readonly TestPlanBuilder _planBuilder = new();
    private readonly TestExecutionEngine _executionEngine = new();
    private readonly HardwareBaselineService _baselineService = new();
    private readonly HardwareEvidenceScorer _scorer = new();
    private readonly HardwareValidationReportBuilder _reportBuilder = new();
    private readonly HardwareValidationStorageService _storage = new();

    public async Task<HardwareValidationRun> RunAsync(
        HardwareValidationOptions options,
        IProgress<HardwareTestProgress> progress,
        CancellationToken cancellationToken)
    {
        // The prefix "validation-" plus the 15-character timestamp and a dash makes 27 characters.
        // Slicing to 36 therefore keeps the first 9 hex digits of a new GUID, which separates
        // sessions started in the same second.
        var sessionId = $"validation-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..36];
        var startedAt = DateTime.Now;
        // Read before this session writes its own state, so what is seen here is the record left
        // by an earlier session.
        var previousActiveState = _storage.ReadActiveState();

        var baseline = await _baselineService.CaptureAsync(cancellationToken);
        var tests = _planBuilder.Build(options);
        var context = new HardwareTestContext
        {
            SessionId = sessionId,
            Options = options,
            Safety = HardwareSafetyConfiguration.CreateDefault(),
            Baseline = baseline,
            StorageRoot = HardwareValidationStorageService.Root
        };

        var run = new HardwareValidationRun
        {
            SessionId = sessionId,
            Profile = options.Profile,
            StartedAt = startedAt,
            Baseline = baseline
        };

        // A record not marked clean means an earlier session never reached the clean mark for that
        // test. The run is flagged as interrupted but still goes ahead.
        if (previousActiveState is not null && !previousActiveState.CleanCompletion)
        {
            run.WasInterrupted = true;
            run.InterruptionReason =
                $"Recovered unfinished validation {previousActiveState.SessionId}/{previousActiveState.TestId}, last phase {previousActiveState.Phase}, started {previousActiveState.StartedAt:O}. No pass/fail is inferred from the interruption alone.";
        }

        for (var testIndex = 0; testIndex < tests.Count; testIndex++)
        {
            var test = tests[testIndex];
            // Copied so that each progress closure captures its own index instead of the shared
            // loop variable.
            var index = testIndex;
            // Stop is checked here only between tests; cancellation during a test is left to the
            // execution engine and the test itself.
            if (cancellationToken.IsCancellationRequested)
            {
                run.WasInterrupted = true;
                run.InterruptionReason = "User requested Stop before the next test started.";
                break;
            }

            var activeState = new ValidationActiveState
            {
                SessionId = sessionId,
                TestId = test.TestId,
                Component = test.Component,
                Phase = "Starting",
                StartedAt = DateTime.Now,
                ConfigurationId = options.ConfigurationId,
                ExpectedSampleIntervalSeconds = options.LoggingIntervalSeconds,
                CleanCompletion = false
            };
            // Written before the test starts, so a crash or kill during the test leaves an unclean
            // record for the next session to recover.
            _storage.WriteActiveState(activeState);

            var forwardedProgress = new Progress<HardwareTestProgress>(p =>
            {
                // Progress is posted, so a report may arrive after the test was marked clean; it must not undo that mark.
                lock (activeState)
                {
                    // Stores the reported phase, and the completed-check count as the last
                    // completed iteration, writing to storage on every report.
                    if (!activeState.CleanCompletion) { activeState.Phase = p.Phase; activeState.LastCompletedIteration = p.CompletedChecks; _storage.WriteActiveState(activeState); }
                }
                progress.Report(new HardwareTestProgress
                {
                    TestId = p.TestId,
                    DisplayName = p.DisplayName,
                    Phase = $"Test {index + 1}/{tests.Count}: {p.Phase}",
                    Percent = tests.Count == 0 ? 0 : ((index + Math.Clamp(p.Percent, 0, 100) / 100d) / tests.Count) * 100d,
                    Message = p.Message,
                    Telemetry = p.Telemetry,
                    VerifiedErrors = p.VerifiedErrors,
                    CompletedChecks = p.CompletedChecks,
                    TotalChecks = p.TotalChecks,
                    Warnings = p.Warnings
                });
            });
            var result = await _executionEngine.ExecuteTestAsync(test, context, forwardedProgress, cancellationToken);
            run.Results.Add(result);
            // Set under the same lock as the progress handler, so a late report cannot rewrite the
            // record after it is marked clean. The mark is set for every returned result, whatever
            // its status.
            lock (activeState) { activeState.CleanCompletion = true; _storage.MarkActiveStateClean(sessionId, test.TestId); }

            // Cancelled, safety-stopped and internal-failure results end the session, while
            // Failed, Warning and UnableToVerify results let the next test run. The reason falls
            // back from the cancellation text to the safety text, and then to the result's
            // Limitation.
            if (result.Status is HardwareTestStatus.Cancelled or HardwareTestStatus.SafetyStopped or HardwareTestStatus.InternalToolFailure)
            {
                run.WasInterrupted = true;
                run.InterruptionReason = result.CancellationReason.Length > 0
                    ? result.CancellationReason
                    : result.SafetyStopReason.Length > 0 ? result.SafetyStopReason : result.Limitation;
                break;
            }
        }

        run.EndedAt = DateTime.Now;
        // Scoring must fill CauseAssessments before ApplyPrimaryAssessment reads them, and the
        // report is built only once the run is final.
        run.CauseAssessments.AddRange(_scorer.Score(run));
        ApplyPrimaryAssessment(run);
        var report = _reportBuilder.Build(run);
        _storage.SaveRun(run, report);
        return run;
    }


    /// <summary>
    /// Runs only the test's compatibility check, without executing the test.
    /// </summary>
    public async Task<TestCompatibilityResult> CheckCompatibilityAsync(IHardwareValidationTest test, CancellationToken cancellationToken)
        => await test.CheckCompatibilityAsync(cancellationToken);

    public IReadOnlyList<HardwareValidationRun> ReadHistory(int take = 20) => _storage.ReadHistory(take);

    public IReadOnlyList<HardwareTestDescriptor> GetTestCatalog() => HardwareTestCatalog.All;

    public Task<HardwareBaseline> DetectComponentsAsync(CancellationToken cancellationToken = default) => _baselineService.CaptureAsync(cancellationToken);

    public string? GetLatestReportPath() => _storage.GetLatestReportPath();

    public ValidationActiveState? ReadActiveValidationState() => _storage.ReadActiveState();

    /// <summary>
    /// Chooses the run's headline from the highest-confidence result that is Failed, SafetyStopped
    /// or InternalToolFailure and from the highest-confidence cause assessment. The rules below are
    /// checked in order and the first match wins.
    /// </summary>
    private static void ApplyPrimaryAssessment(HardwareValidationRun run)
    {
        var strongestResult = run.Results
            .OrderByDescending(r => r.Confidence)
            .FirstOrDefault(r => r.Status is HardwareTestStatus.Failed or HardwareTestStatus.SafetyStopped or HardwareTestStatus.InternalToolFailure);
        var strongestCause = run.CauseAssessments.OrderByDescending(c => c.Confidence).FirstOrDefault();
        if (strongestResult is null && strongestCause is null)
        {
            run.PrimaryAssessment = "No issue detected by the selected validation profile.";
            run.PrimaryClassification = HardwareFindingClassification.NoIssueDetected;
            run.OverallConfidence = 0;
            return;
        }

        // Applies only when the chosen result is itself an internal failure. Those built by
        // TestExecutionEngine have confidence 0, so any qualifying result with higher confidence
        // is chosen ahead of them.
        if (strongestResult?.Status == HardwareTestStatus.InternalToolFailure)
        {
            run.PrimaryAssessment = "Internal validation tool failure. The result must not be interpreted as hardware instability.";
            run.PrimaryClassification = HardwareFindingClassification.InternalToolFailure;
            run.OverallConfidence = 0;
            return;
        }

        // Below 35 no cause is reported, even when a result failed; the overall confidence still
        // shows the weak cause's value, or 0 when there is no cause.
        if (strongestCause is null || strongestCause.Confidence < 35)
        {
            run.PrimaryAssessment = "No strong hardware instability was reproduced. Some tests may be Unable to verify.";
            run.PrimaryClassification = HardwareFindingClassification.NoIssueDetected;
            run.OverallConfidence = strongestCause?.Confidence ?? 0;
            return;
        }

        run.OverallConfidence = strongestCause.Confidence;
        // For example, a confidence of 90 is a likely hardware fault, 70 is a suspected
        // instability, and anything from 35 up to below 65 is a possible issue.
        run.PrimaryClassification = strongestCause.Confidence switch
        {
            >= 85 => HardwareFindingClassification.LikelyHardwareFault,
            >= 65 => HardwareFindingClassification.SuspectedInstability,
            _ => HardwareFindingClassification.PossibleIssue
        };
        run.PrimaryAssessment = $"{strongestCause.Cause} is the strongest current hypothesis. {strongestCause.Conclusion}";
    }
}
