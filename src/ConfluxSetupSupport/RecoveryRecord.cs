/*
 * Immutable records holding a repair's roots, backup directory and, for each file, its length,
 * hash and backed-up flag.
 */
namespace Conflux.Setup;

public sealed record RecoveryFile(string Path, long Length, string Sha256, bool BackedUp);

public sealed record RecoveryRecord(
    int SchemaVersion,
    string Root,
    string LauncherRoot,
    bool Legacy,
    string TransactionId,
    string BackupDirectory,
    string ActiveVersion,
    RecoveryFile[] Files);
