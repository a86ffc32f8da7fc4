/*
 * Checks settings and local state kept in files: vocabulary fixes, briefs and Pro-only extras, the
 * key store and its cap, and shortcuts. It also covers the first-run trial and call language,
 * per-call speaker names, the error log, choices across a restart and the voice activity model.
 * Defaults.Reload and KeyStore.Reload re-read from disk, so a value still right after them was
 * written to the file. Two facts hold a file open with no sharing to check that a failed read is
 * retried, not saved over. Wav reads the recording used here and by ServerTests.
 */
using Xunit;

namespace Belritra.Tests;

public class SettingsTests : CoreTest
{
    [Fact]
    public void VocabularyCorrectionsFixTheTranscript()
    {
        var transcript = new Transcript();
        // The # line is skipped, and a bare word becomes a hint. Each 'a -> b' is a fix whose
        // target becomes a hint, and the line with two arrows adds no hint.
        var (hints, fixes) = Vocabulary.Parse("# names\nKubernetes\nDr -> doctor\nreal timer -> Belritra\na -> b -> c\n");
        transcript.Fixes = fixes;

        // Fixes ignore case and span words: dr and Real Timer are replaced even in a partial.
        transcript.Update("Them", "ask dr Lee about the Real Timer", false);
        Assert.Equal("ask doctor Lee about the Belritra", transcript.Partial["Them"]);
        // Only whole words are fixed, so the DR inside the code stays.
        transcript.Update("Them", "dr Lee sent code TRACHU1DR", true);

        Assert.Equal(["Kubernetes", "doctor", "Belritra"], hints);
        Assert.Equal("doctor Lee sent code TRACHU1DR", Assert.Single(transcript.Lines).Text);
        // A final line clears that speaker's partial.
        Assert.False(transcript.Partial.ContainsKey("Them"));
    }

    [Fact]
    public void BriefsOfferCustomAndExtrasOnlyOnPro()
    {
        // The Custom brief shows the briefCustom text and can be edited.
        Briefs.SelectedID = BriefTemplates.Raw(BriefTemplate.Custom);
        Defaults.Set("briefCustom", "I sell boats.");
        Assert.Equal("I sell boats.", Briefs.CurrentText);
        Assert.True(Briefs.IsEditable);

        Briefs.Extras = [new Briefs.Extra("Acme", "Renewal call with Acme.")];
        Briefs.SelectedID = "extra:Acme";
        // Without Pro an extra shows the Sales template's text and is read-only.
        Assert.Equal(BriefTemplate.Sales.Text(), Briefs.CurrentText);
        Assert.False(Briefs.IsEditable);

        // With TestPro on, the same selection shows the extra's own text.
        ProAccount.TestPro = true;
        Assert.Equal("Renewal call with Acme.", Briefs.CurrentText);
        Assert.True(Briefs.IsEditable);
    }

    [Fact]
    public void KeysAreStoredEncryptedAndCapped()
    {
        // Of 25 keys saved, only StoreLimit are kept, starting from the first.
        KeyStore.Save(Enumerable.Range(1, 25).Select(i => new APIKey("Key " + i, "secret-" + i)).ToList(), "deepgram");
        KeyStore.Reload();

        var keys = KeyStore.Load("deepgram");
        Assert.Equal(KeyStore.StoreLimit, keys.Count);
        Assert.Equal(new APIKey("Key 1", "secret-1"), keys[0]);
        // The secret does not appear as plain text in the file.
        Assert.DoesNotContain("secret-1", File.ReadAllText(KeyStore.FilePath));
        Assert.Empty(KeyStore.Load("gemini"));
        // A file that is locked at the first read is read again, not saved over.
        KeyStore.Reload();
        // The exclusive handle makes the first read after Reload fail.
        using (new FileStream(KeyStore.FilePath, FileMode.Open, FileAccess.Read, FileShare.None)) KeyStore.Load("gemini");
        // This save after the failed read must not drop the deepgram keys already on disk, as the
        // count after the next Reload shows.
        KeyStore.Save([new APIKey("Main", "gemini-key")], "gemini");
        KeyStore.Reload();
        Assert.Equal(KeyStore.StoreLimit, KeyStore.Load("deepgram").Count);
    }

    [Fact]
    public void ShortcutsKeepStandardClearedAndRecordedChords()
    {
        // Fast starts on its standard Ctrl+Alt+Enter.
        Assert.Equal(new Shortcut(Shortcut.VK_RETURN, Shortcut.Ctrl | Shortcut.Alt), ShortcutAction.Fast.Current());
        // 0x4B is the virtual-key code for K. A Shift-only K gives null, as checked below.
        var chord = Shortcut.FromPress(0x4B, Shortcut.Ctrl | Shortcut.Shift)!;

        ShortcutAction.Fast.SetCurrent(chord);
        // Null clears Camera, and the cleared state outlasts the reload instead of reverting to
        // the standard chord.
        ShortcutAction.Camera.SetCurrent(null);
        Defaults.Reload();

        Assert.Equal(chord, ShortcutAction.Fast.Current());
        // Suffix starts with a space so it can be appended to a label.
        Assert.Equal(" Ctrl+Shift+K", ShortcutAction.Fast.Suffix());
        Assert.Null(ShortcutAction.Camera.Current());
        Assert.Null(Shortcut.FromPress(0x4B, Shortcut.Shift));
        // Setting the standard chord removes the stored entry rather than saving it.
        ShortcutAction.Fast.SetCurrent(ShortcutAction.Fast.Standard());
        Assert.False(Defaults.Has("shortcut.fast"));
    }

    [Fact]
    public void AFreshInstallOffersTheTrialAndTakesTheCallLanguageFromWindowsOnce()
    {
        // A fresh install offers the trial; saving one groq key ends that.
        Assert.True(ProAccount.NeedsTrial);
        KeyStore.Save([new APIKey("Main", "key")], "groq");
        Assert.False(ProAccount.NeedsTrial);

        var system = Platform.PreferredLanguages;
        try
        {
            // The first entry is passed over and pt-BR gives pt, flagged by AutoNoticePending as
            // an automatic choice.
            Platform.PreferredLanguages = () => ["zh-Hans-CN", "pt-BR", "en-GB"];
            SpeechLanguage.ChooseDefault();
            Assert.Equal("pt", SpeechLanguage.Selected);
            Assert.True(SpeechLanguage.AutoNoticePending);

            Platform.PreferredLanguages = () => ["de-DE"];
            // A second ChooseDefault keeps the language already chosen.
            SpeechLanguage.ChooseDefault();
            Assert.Equal("pt", SpeechLanguage.Selected);
            // FromSystem falls back to en-US when the list gives nothing usable.
            Assert.Equal("en-US", SpeechLanguage.FromSystem(["zh-CN"]));
        }
        finally { Platform.PreferredLanguages = system; }
    }

    [Fact]
    public void TheirNameLastsOneCallAndNeedsPro()
    {
        // Names set without Pro are stored, but Them still reads as Them.
        SpeakerNames.Set("Them", "John (Acme)");
        SpeakerNames.Set("You", "Ann");
        Assert.Equal("Them", SpeakerNames.Name("Them"));

        ProAccount.TestPro = true;
        // The Them name applies to one call: the next CallStarted clears it, while the You name
        // stays.
        SpeakerNames.CallStarted();
        Assert.Equal("John (Acme)", SpeakerNames.Name("Them"));
        SpeakerNames.CallStarted();
        Assert.Equal("Them", SpeakerNames.Name("Them"));
        Assert.Equal("Ann", SpeakerNames.Name("You"));
    }

    [Fact]
    public void RecentLogLeavesOutOlderDays()
    {
        Directory.CreateDirectory(Paths.AppData);
        // An entry from an older day, which Recent has to leave out.
        File.WriteAllText(ErrorLog.FilePath, "2020-01-01T00:00:00Z  › Quit\n");
        // A line break inside a record is joined into one line with a space.
        ErrorLog.Record("shown M03: key\nrejected");

        // Recent returns a path to a file that holds only the recent entry, with its UTC
        // timestamp.
        var recent = File.ReadAllLines(ErrorLog.Recent()!);

        Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ  shown M03: key rejected$", Assert.Single(recent));
    }

    [Fact]
    public void SettingsSurviveARestart()
    {
        // Every choice is set, then re-read from the file by Reload.
        CaptureModes.Selected = CaptureMode.ThemOnly;
        SoundModes.Selected = SoundMode.Speakers;
        ServerRegions.Selected = ServerRegion.Europe;
        HintLanguage.Selected = "Spanish";
        LanguageLevels.Selected = LanguageLevel.C1;
        TextFonts.Selected = TextFont.Serif;
        TextSizes.Selected = TextSize.Large;
        VoiceProviders.Selected = VoiceProvider.Belritra;
        Defaults.Set("autoAnswer", true);

        Defaults.Reload();

        Assert.Equal(CaptureMode.ThemOnly, CaptureModes.Selected);
        Assert.True(SoundModes.UsingSpeakers);
        Assert.Equal("eu", ServerRegions.Selected.Code());
        Assert.True(HintLanguage.Enabled);
        Assert.Equal(LanguageLevel.C1, LanguageLevels.Selected);
        Assert.Equal(TextFont.Serif, TextFonts.Selected);
        // Large scales text by 1.15.
        Assert.Equal(1.15, TextSizes.Selected.Scale());
        Assert.True(Transcript.AutoAnswer);
        // saveTranscripts was never set here, so it stays false.
        Assert.False(Transcript.SaveTranscripts);
        // The paid choice is kept but not served without Pro.
        Assert.Equal(VoiceProvider.Deepgram, VoiceProviders.Selected);
        ProAccount.TestPro = true;
        Assert.Equal(VoiceProvider.Belritra, VoiceProviders.Selected);

        // A file that is locked at the first read is read again, not saved over.
        Defaults.Reload();
        // Reading AutoAnswer with the file locked makes the first read fail. The later Set must
        // not save over the file, so autoAnswer stays true.
        using (new FileStream(Defaults.FilePath, FileMode.Open, FileAccess.Read, FileShare.None)) _ = Transcript.AutoAnswer;
        Defaults.Set("saveTranscripts", true);
        Defaults.Reload();
        Assert.True(Transcript.AutoAnswer);
    }

    [Fact]
    public void SilenceAndSpeechAreToldApartByTheVoiceModel()
    {
        // The model has to load for this fact to run.
        var vad = SileroVAD.Create();
        Assert.NotNull(vad);
        var samples = Wav.Read(Path.Combine(AppContext.BaseDirectory, "speech.wav"));
        // Each whole 512-sample frame is scored; a trailing partial frame is dropped by integer
        // division.
        var scores = Enumerable.Range(0, samples.Length / SileroVAD.Frame)
            .Select(i => vad!.Probability(samples.AsSpan(i * SileroVAD.Frame, SileroVAD.Frame))).ToList();

        // 16 kHz, 512 samples a frame: 31 frames to a second. The recording is a second of
        // silence, 2.56 s of speech, then a second of silence.
        Assert.True(scores.Take(28).Max() < 0.2);
        // Frames 31 to 110 span 1 s to about 3.55 s, inside the speech, and more than half of
        // those 80 must score above 0.5.
        Assert.True(scores.Skip(31).Take(80).Count(p => p > 0.5) > 40);
        // Frame 120 starts at 120 × 512 / 16000 = 3.84 s, inside the closing silence.
        Assert.True(scores.Skip(120).Max() < 0.2);
    }
}

/// <summary>
/// Reads the recording used by the transcription and voice-model facts.
/// </summary>
static class Wav
{
    /// 16-bit PCM samples of a WAV file, scaled to -1..1.
    public static float[] Read(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // Chunks begin after the 12-byte RIFF header. Each has a 4-byte ID and a 4-byte
        // little-endian size, and chunks are skipped until data.
        var at = 12;
        while (System.Text.Encoding.ASCII.GetString(bytes, at, 4) != "data") at += 8 + BitConverter.ToInt32(bytes, at + 4);
        // A 16-bit sample is two bytes, so 160000 data bytes give 80000 samples.
        var count = BitConverter.ToInt32(bytes, at + 4) / 2;
        // Dividing by 32768 maps -32768..32767 onto -1 up to just under 1.
        return Enumerable.Range(0, count).Select(i => BitConverter.ToInt16(bytes, at + 8 + i * 2) / 32768f).ToArray();
    }
}
