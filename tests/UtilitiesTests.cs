/*
 * Exercises the Utilities service resolved from an AppFactory: template token filling, sync job
 * creation, settings encryption, data file export, purging of old logs and data files, stored last
 * counts and password generation. xUnit builds a new class instance for each test, so each test
 * gets its own factory, and Dispose releases it afterwards.
 */
using System.Text.Json;
using torveDex.Entities;

namespace torveDex.Tests;

public class UtilitiesTests : IDisposable
{
    private readonly AppFactory _app = new();
    private readonly Utilities _utilities;

    public UtilitiesTests() => _utilities = _app.Get<Utilities>();

    public void Dispose() => _app.Dispose();

    private static SyncData.User Student()
    {
        var student = School.Student();
        // A fixed start date makes the {startdate} token render as 03/02/2026 in dd/MM/yyyy form.
        student.StartDate = new DateTime(2026, 2, 3);
        // An extended field named custom1 lets the {custom1} token resolve to "blue".
        student.ExtendedFields.Add(new SyncData.FieldObject { Field = "custom1", Value = "blue" });
        return student;
    }

    [Fact]
    public void FormatString_fills_user_job_and_extended_tokens_and_leaves_the_rest()
    {
        var job = _utilities.GenerateSyncJob("FULL");
        var result = _utilities.FormatString(Student(), "{FirstName}.{lastname} {username}/{password} Y{yearlevel} {startdate} {custom1} {daysleft} <clear> {timestamp}", job);

        // Token names match regardless of case, as {FirstName} and {lastname} show, while the
        // unknown {daysleft} token and the angle-bracket text stay unchanged.
        Assert.Equal($"Aroha.Smith asmith/Pa55word! Y9 03/02/2026 blue {{daysleft}} <clear> {job.TimeStamp:dd/MM/yyyy HH:mm:ss}", result);
        // A null template gives an empty string.
        Assert.Equal("", _utilities.FormatString(Student(), null, job));
        // A blank user's missing email becomes empty text, leaving only " x".
        Assert.Equal(" x", _utilities.FormatString(new SyncData.User(), "{email} x", job));
    }

    [Fact]
    public void GenerateSyncJob_gives_unique_codes_a_log_file_and_the_sync_type()
    {
        var full = _utilities.GenerateSyncJob("FULL");
        // The sync type is parsed regardless of case, so "part" gives SyncType.Part.
        var part = _utilities.GenerateSyncJob("part");

        Assert.Equal(SyncType.Full, full.SyncType);
        Assert.Equal(SyncType.Part, part.SyncType);
        // Two jobs created one after the other must get different codes.
        Assert.NotEqual(full.JobCode, _utilities.GenerateSyncJob("FULL").JobCode);
        Assert.Equal(full.JobCode + ".log", full.LogFile);
        Assert.True(full.AuditMode);
    }

    [Fact]
    public void Encrypted_settings_values_round_trip_and_anything_else_decrypts_to_itself()
    {
        var cipher = _utilities.EncryptString("S3cret!");

        Assert.NotEqual("S3cret!", cipher);
        // Encryption is deterministic: the same input gives the same cipher text each time.
        Assert.Equal(cipher, _utilities.EncryptString("S3cret!"));
        Assert.Equal("S3cret!", _utilities.DecryptString(cipher));
        Assert.Equal("", _utilities.DecryptString(null));
        // Text that is not a cipher comes back unchanged.
        Assert.Equal("plain text", _utilities.DecryptString("plain text"));
        // Even a base64-looking value that does not decrypt comes back as itself.
        Assert.Equal("QUJDRA==", _utilities.DecryptString("QUJDRA=="));
    }

    [Fact]
    public void SaveDataFile_writes_json_and_xml_without_passwords()
    {
        var data = new SyncData { Students = { Student() } };
        var job = _utilities.GenerateSyncJob("FULL");

        var json = _utilities.SaveDataFile(job, data, Utilities.DataFileType.JSON);
        var xml = _utilities.SaveDataFile(job, data, Utilities.DataFileType.XML);

        // Data files are written to a Data folder under the factory's base directory.
        Assert.Equal(Path.Combine(AppFactory.BaseDir, "Data"), Path.GetDirectoryName(json));
        Assert.Equal("asmith", JsonDocument.Parse(File.ReadAllText(json)).RootElement.GetProperty("Students")[0].GetProperty("Username").GetString());
        // Passwords are left out of both the JSON and the XML output.
        Assert.DoesNotContain("Pa55word!", File.ReadAllText(json));
        Assert.Contains("<Username>asmith</Username>", File.ReadAllText(xml));
        Assert.DoesNotContain("Pa55word!", File.ReadAllText(xml));
    }

    [Fact]
    public void PurgeLogs_and_PurgeData_delete_only_files_older_than_the_kept_days()
    {
        var logs = _app.Get<ISyncLoggingService>().GetLogPath();
        var oldLog = Path.Combine(logs, "old.log");
        var newLog = Path.Combine(logs, "new.log");
        var oldData = _utilities.SaveDataFile(_utilities.GenerateSyncJob("FULL"), new SyncData(), Utilities.DataFileType.JSON);
        File.WriteAllText(oldLog, "");
        File.WriteAllText(newLog, "");
        // Backdating by 31 days places these files past the kept days, while newLog keeps the
        // current time and must survive.
        File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-31));
        File.SetLastWriteTime(oldData, DateTime.Now.AddDays(-31));

        _utilities.PurgeLogs();
        _utilities.PurgeData();

        Assert.False(File.Exists(oldLog));
        Assert.True(File.Exists(newLog));
        Assert.False(File.Exists(oldData));
    }

    [Fact]
    public void Last_counts_start_unset_and_keep_what_is_set()
    {
        // -1 means no count has been recorded yet.
        Assert.Equal(-1, _utilities.LastCount(Utilities.CountType.Students));
        _utilities.SetLastCount(Utilities.CountType.Students, 120);
        _utilities.SetLastCount(Utilities.CountType.Staff, 0);

        // A separately resolved Utilities sees the stored value, so counts are kept outside the
        // instance, and zero is kept apart from unset.
        Assert.Equal(120, _app.Get<Utilities>().LastCount(Utilities.CountType.Students));
        Assert.Equal(0, _utilities.LastCount(Utilities.CountType.Staff));
        Assert.Equal(-1, _utilities.LastCount(Utilities.CountType.Groups));
    }

    [Fact]
    public void Generated_passwords_meet_the_directory_complexity_rule()
    {
        var password = _utilities.GeneratePassword();

        Assert.True(password.Length >= 8);
        Assert.Contains(password, char.IsUpper);
        Assert.Contains(password, char.IsLower);
        Assert.Contains(password, char.IsDigit);
        Assert.Contains(password, c => !char.IsLetterOrDigit(c));
        // Two calls give different passwords, so the output is not a fixed value.
        Assert.NotEqual(password, _utilities.GeneratePassword());
    }
}
