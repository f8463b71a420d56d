/*
 * Gives a take disposition journal's state: InProgress, which is the default value, or Committed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Domain.Mini.Takes;
using CallaVia.Studio.Services.Mini.Scenarios;
using CallaVia.Studio.Services.Mini.Scenarios.VlScenario;

namespace CallaVia.Studio.Services.Mini.Takes;

internal enum MiniTakeDispositionJournalState
{
    InProgress,
    Committed,
}
