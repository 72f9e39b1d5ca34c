/*
 * Supports the main window with small filter predicates for people and play requests, a text
 * lookup that picks among three language variants, the state kept for a batch of images before and
 * during upload, and a handler run when the organisation session changes. That handler leaves any
 * active call through the API and then reloads the play page.
 */
using System.Collections.Concurrent;
using System.IO.Packaging;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Rentaro.Core;
using Rentaro.Desktop;
using Rentaro.LiveKit;
using Microsoft.AspNetCore.SignalR.Client;
using NAudio.Wave;
using Concentus.Structs;
using Velopack;
using Velopack.Sources;
using WpfApp = System.Windows.Application;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using Button = System.Windows.Controls.Button;
using FormsScreen = System.Windows.Forms.Screen;
using Message = Rentaro.Core.ChatMessage;

namespace Rentaro.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// True only when the prompt's call id is not yet in completedFeedback, so feedback for an
    /// already handled call is filtered out.
    /// </summary>
    private bool LeaveCompletedFeedback(CallFeedbackPrompt prompt) => !completedFeedback.Contains(prompt.CallId);
    internal static string Text(string ru, string uk, string en) => OrganisationText.T(ru, uk, en);
    /// <summary>
    /// The null-forgiving operator only silences the warning; a null chat still throws here at
    /// runtime.
    /// </summary>
    private bool IsSelectedUser(Person p) => p.Username == chat!.Title;
    /// <summary>
    /// Both the kind-independent "pending" status and a match with the current user as recipient
    /// are required.
    /// </summary>
    private bool IncomingPlayRequest(PlayRequestView r) => r.Status == "pending" && r.Recipient == state?.Me.Id;
    private bool OutgoingJoinRequest(PlayRequestView r) => r.Kind == "join" && r.Status == "pending" && r.Sender == state?.Me.Id;
    /// <summary>
    /// OtherParticipant and OtherAssignable share the same test; both throw if state is null.
    /// </summary>
    private bool OtherParticipant(Person p) => p.Id != state!.Me.Id;
    private bool OtherAssignable(Person p) => p.Id != state!.Me.Id;
    private (string Where, string Text)? SupportTransitionError() => supportLastError;
    /// <summary>
    /// A retry simply re-runs the support navigation click handler with this window as sender.
    /// </summary>
    private void RetrySupportTransition() => SupportNav_Click(this, new RoutedEventArgs());

    private static readonly Guid PreviewOrganisationOwner = Guid.Parse("8eeec388-3cc9-4d10-9f5f-e10c213b369e");

    private sealed class ImageDraft(byte[] bytes, BitmapSource preview, string name)
    {
        public byte[] Bytes = bytes; public BitmapSource Preview = preview; public string Name = name; public ChatImageView? Uploaded;
        public DateTimeOffset UploadedAt; public string Status = "Готово к отправке"; public double Progress;
        public bool Error;
    }

    private sealed class ImageDraftSet
    {
        public readonly List<ImageDraft> Items = [];
        public string? Signature;
        /// <summary>
        /// Each new draft set gets its own fresh client id.
        /// </summary>
        public Guid ClientId = Guid.NewGuid();
        public bool PostAttempted;
        public bool Preparing;
        public bool Failed;
        public CancellationTokenSource? UploadCancel;
        public TaskCompletionSource<bool>? Finished;
    }

    /// <summary>
    /// The leave request is awaited before LoadPlayPage runs, and it is sent only when a call id
    /// exists.
    /// </summary>
    private async Task OrganisationSessionChanged()
    {
        var callId = state?.Call?.Id;
        if (callId.HasValue)
        {
            await api.Send("api/calls/leave?callId=" + callId, null, false, default);
        }
        await LoadPlayPage();
    }
}
