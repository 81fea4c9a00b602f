using TorlaVo.Core.Design.Verification;

namespace TorlaVo.Specification;

/// <summary>Qualification support of an evidence ledger, read from its schema and entries.</summary>
internal static class EvidenceLedgerQualification
{
    extension(EvidenceLedger ledger)
    {
        /// <summary>
        /// True for a ledger of the known schema with no unknown members whose records and reports
        /// are each qualifiable.
        /// </summary>
        public bool IsSupportedForQualification =>
            ledger.SchemaId == "torlavo.design.evidence-ledger" && ledger.SchemaVersion == "v1" &&
            ledger.ExtensionData.Count == 0 &&
            ledger.EvidenceRecords.All(record => record.IsQualifiable) &&
            ledger.VerificationReports.All(report => report.IsQualifiable);
    }
}
