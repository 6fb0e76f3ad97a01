/*
 * Root of the persisted store: the local workspace plus at most 16 team profiles with unique,
 * non-empty ids. Check validates the version, the local data and then each team.
 * MigrateBackupSettings gives each team that lacks backup settings its own settings built from the
 * local settings, with the backup path and timestamps cleared.
 */
namespace Organizer;

public sealed class WorkspaceStore
{
	[System.Text.Json.Serialization.JsonIgnore]
	public bool NativeV3 { get; set; }
	public int Version { get; set; } = 3;
	public WorkspaceData Local { get; set; } = new();
	public List<TeamProfile> Teams { get; set; } = [];

	public void MigrateBackupSettings()
	{
		var missing=Teams.Where(profile=>profile.BackupSettings is null).ToList();
		if(missing.Count==0)return;
		// When any of those teams is joined, the local backup markers are cleared as well.
		if(missing.Any(profile=>profile.Joined))
		{
			Local.Settings.LastBackup=0;
			Local.Settings.LastBackupPath="";
			Local.Settings.LastAutomaticBackup=0;
		}
		foreach(var profile in missing)
		{
			profile.BackupSettings=Json.Clone(Local.Settings);
			profile.BackupSettings.LastBackup=0;
			profile.BackupSettings.LastBackupPath="";
			profile.BackupSettings.LastAutomaticBackup=0;
		}
	}

	public void Check()
	{
		if(Version!=3||Local is null||Teams is null||Teams.Count>16||Teams.Any(t=>t is null||t.Id==Guid.Empty)||Teams.Select(t=>t.Id).Distinct().Count()!=Teams.Count)throw new InvalidDataException("Unbekannter oder unvollständiger lokaler Arbeitsbereichsspeicher.");
		Validation.Check(Local);
		foreach(var team in Teams)team.Check();
	}
}
