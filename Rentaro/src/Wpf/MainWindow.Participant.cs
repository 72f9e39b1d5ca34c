/*
 * Sends the participant panel's volume and mute to the voice session or, with none, stores them in
 * settings; also hides the panel.
 */
using Rentaro.Desktop;

namespace Rentaro.Wpf;

public partial class MainWindow
{
    private void SetParticipantAudio()
    {
        if (loadingParticipant || participantId is not { } id) return;
        // The slider's 0–100 becomes 0–1, e.g. 75 gives 0.75f.
        var audio = new ParticipantAudio((float)ParticipantVolume.Value / 100F, ParticipantMuted.IsChecked == true);
        if (voice is not null) voice.SetParticipantAudio(id, audio.Volume, audio.Muted);
        else settings.ParticipantVolumes[id] = audio;
        foreach (var member in vm.Members.Where(m => m.Id == id)) member.LocalMuted = audio.Muted;
    }

    private void CloseParticipant()
    {
        // Repeated calls do nothing once closed.
        if (participantId is null) return;
        participantId = null;
        ParticipantPanel.Visibility = Visibility.Collapsed;
        if (!preview) settings.Save();
    }

    private void CloseParticipant_Click(object sender, RoutedEventArgs e)
    {
        CloseParticipant();
    }
}
