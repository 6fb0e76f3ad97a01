/*
 * Defines a read-only audit record and a mutable settings object whose defaults match the ranges
 * Validation.Check enforces.
 */
using System;

namespace Organizer;

/// <summary>
/// Validation.Check rejects an audit Time outside 0 to 253402300799 and caps Client, Action, Result
/// and CommandHash at 200, 200, 500 and 100 characters.
/// </summary>
public sealed record AuditEntry(long Time, string ServerId, string Client, string Action, string Result, string CommandHash);
public sealed class Settings
{
    /// <summary>
    /// Defaults must stay inside Validation.Check's ranges: idle 1–60 minutes, backups 1–720 hours,
    /// retention 1–100.
    /// </summary>
    public int IdleMinutes { get; set; } = 15;
    public long LastBackup { get; set; }
    public string BackupDirectory { get; set; } = "";
    public string BackupPassphrase { get; set; } = "";
    public int BackupHours { get; set; } = 24;
    public int BackupRetention { get; set; } = 10;
    public string LastBackupPath { get; set; } = "";
    public long LastAutomaticBackup { get; set; }
}
