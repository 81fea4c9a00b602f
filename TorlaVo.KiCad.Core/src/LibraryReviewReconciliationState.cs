/*
 * Declares the five states that review reconciliation can report.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace TorlaVo.KiCad.Core;

public enum LibraryReviewReconciliationState
{
    Idle,
    Pending,
    Failed,
    Paused,
    NotApplicable,
}
