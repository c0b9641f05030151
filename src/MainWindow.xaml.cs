/*
 * Runs the voice chat window: the login panel collects a server address, nickname and emoji
 * avatar, and a successful connect swaps it for the main panel with channels, participant tiles,
 * chat, device pickers and mute buttons. Every service event is marshalled onto the window's
 * thread and updates shared dictionaries: knownPeers holds every peer in every channel,
 * channelButtons and channelNames hold the channel list, and peerTiles holds only the tiles now
 * drawn. RebuildParticipants redraws the tiles from knownPeers filtered by currentChannelId. The
 * constructor wires the events before any connect, and each Welcome resets the channels and peers
 * from the server's snapshot.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VoiceChat.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each entry becomes one round button in the picker, and the first entry is the default avatar
    /// before any click.
    /// </summary>
    private static readonly string[] AvatarChoices =
        { "🐱", "🐶", "🦊", "🐻", "🐨", "🐯", "🐭", "🐸", "🐙", "🐼", "🐑", "🐔", "👻", "👽", "🤖", "🔥" };

    /// <summary>
    /// Both focus handlers and the Enter handler compare against this exact text, so the
    /// placeholder itself is never sent as a channel name.
    /// </summary>
    private const string NewChannelPlaceholder = "+ Новый канал";

    /// <summary>
    /// One service serves the whole window lifetime and is disposed in OnClosed.
    /// </summary>
    private readonly VoiceChatService svc = new();
    private string selectedAvatar = AvatarChoices[0];

    /// <summary>
    /// Keyed by channel id; it both prevents duplicate buttons and drives the selected highlight.
    /// </summary>
    private readonly Dictionary<int, Border> channelButtons = new();
    private readonly Dictionary<int, string> channelNames = new();
    /// <summary>
    /// Cleared and refilled on every RebuildParticipants, so it only ever holds peers in the
    /// current channel.
    /// </summary>
    private readonly Dictionary<int, PeerTile> peerTiles = new();
    /// <summary>
    /// Peers across all channels, including this client's own entry, which is added in OnWelcome.
    /// </summary>
    private readonly Dictionary<int, PeerDto> knownPeers = new();
    private int currentChannelId;
    /// <summary>
    /// Stays null until a peer popup is first opened and keeps that id after the popup closes.
    /// </summary>
    private int? openPeerPopupId;

    public MainWindow()
    {
        // Must run first, because AvatarPicker and NickBox come from the XAML and FindResource
        // needs the loaded resources.
        InitializeComponent();
        BuildAvatarPicker();
        WireServiceEvents();
        // Random.Next excludes its upper bound, so the suffix is a number from 100 to 998.
        NickBox.Text = "Гость" + new Random().Next(100, 999);
    }

    private void BuildAvatarPicker()
    {
        foreach (var emoji in AvatarChoices)
        {
            var btn = new Button
            {
                Content = emoji, FontSize = 20, Width = 44, Height = 44, Margin = new Thickness(4),
                Background = (Brush)FindResource("BgHover"),
                Foreground = (Brush)FindResource("TextPrimary"),
                BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Transparent,
                Cursor = Cursors.Hand
            };
            btn.Template = MakeCircleButtonTemplate();
            // The foreach variable is fresh on each pass, so each button's closure sets its own
            // emoji.
            btn.Click += (s, e) =>
            {
                selectedAvatar = emoji;
                // All borders are cleared before the clicked one gets the accent, so only one
                // avatar looks selected.
                foreach (var ch in AvatarPicker.Children)
                    if (ch is Button other) other.BorderBrush = Brushes.Transparent;
                btn.BorderBrush = (Brush)FindResource("Accent");
            };
            AvatarPicker.Children.Add(btn);
        }
        // Highlights the first button so the picker agrees with the initial selectedAvatar.
        if (AvatarPicker.Children.Count > 0 && AvatarPicker.Children[0] is Button first)
            first.BorderBrush = (Brush)FindResource("Accent");
    }

    /// <summary>
    /// Parses a new template on every call, so each button gets its own; a corner radius of 22 on a
    /// 44 by 44 button makes it a circle.
    /// </summary>
    private ControlTemplate MakeCircleButtonTemplate()
    {
        const string xaml = @"
            <ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                              xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
                              TargetType='Button'>
                <Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}'
                        BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='22'>
                    <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                </Border>
            </ControlTemplate>";
        return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
    }

    /// <summary>
    /// On success the button stays disabled and the screen switch comes later through the Welcome
    /// event; only a thrown exception here or OnDisconnected enables it again.
    /// </summary>
    private async void ConnectBtn_Click(object sender, RoutedEventArgs e)
    {
        string host = HostBox.Text.Trim();
        string nick = string.IsNullOrWhiteSpace(NickBox.Text) ? "Гость" : NickBox.Text.Trim();
        if (string.IsNullOrEmpty(host)) { LoginStatusText.Text = "Укажи адрес сервера"; return; }
        ConnectBtn.IsEnabled = false;
        LoginStatusText.Text = "Подключение...";
        try
        {
            await svc.ConnectAsync(host, nick, selectedAvatar);
        }
        catch (Exception ex)
        {
            LoginStatusText.Text = "Не удалось подключиться: " + ex.Message;
            ConnectBtn.IsEnabled = true;
        }
    }

    private void WireServiceEvents()
    {
        // Dispatcher.Invoke is synchronous, so the thread that raises an event waits until the UI
        // update has finished.
        svc.Welcome += (myId, chs, peers, defaultCh) => Dispatcher.Invoke(() => OnWelcome(myId, chs, peers, defaultCh));
        svc.PeerJoined += p => Dispatcher.Invoke(() => OnPeerJoined(p));
        svc.PeerLeft += id => Dispatcher.Invoke(() => OnPeerLeft(id));
        svc.PeerChannelChanged += (id, chId) => Dispatcher.Invoke(() => OnPeerChannelChanged(id, chId));
        svc.ChannelCreated += ch => Dispatcher.Invoke(() => OnChannelCreated(ch));
        svc.ChatReceived += msg => Dispatcher.Invoke(() => OnChatReceived(msg));
        svc.PeerSpeaking += (id, spk) => Dispatcher.Invoke(() => OnPeerSpeaking(id, spk));
        svc.Status += s => Dispatcher.Invoke(() => LoginStatusText.Text = s);
        svc.Disconnected += reason => Dispatcher.Invoke(() => OnDisconnected(reason));
    }

    private void OnWelcome(int myId, List<ChannelDto> chs, List<PeerDto> peers, int defaultCh)
    {
        LoginPanel.Visibility = Visibility.Collapsed;
        MainPanel.Visibility = Visibility.Visible;

        ProfileAvatarText.Text = selectedAvatar;
        ProfileNickText.Text = svc.MyNick;

        // Set before the buttons and tiles are built, because SelectChannelVisual and
        // RebuildParticipants both read it.
        currentChannelId = defaultCh;

        // Channels of an earlier session are dropped, so only the server's current list is shown.
        ChannelsPanel.Children.Clear();
        channelButtons.Clear();
        channelNames.Clear();
        foreach (var ch in chs) AddChannelButton(ch);
        SelectChannelVisual(defaultCh);
        knownPeers.Clear();
        foreach (var p in peers) knownPeers[p.Id] = p;
        // Written after the server's peers, so this entry overrides any copy with the same id and
        // places this client in the default channel with its chosen avatar.
        knownPeers[myId] = new PeerDto(myId, svc.MyNick, selectedAvatar, defaultCh);
        RebuildParticipants();

        // Setting SelectedIndex to 0 raises the SelectionChanged handlers, which pass that index
        // straight to the service.
        PopulateDevices();
        UpdateMicButton();
        UpdateSpkButton();
    }

    private void PopulateDevices()
    {
        MicDeviceCombo.ItemsSource = VoiceChatService.GetInputDevices();
        if (MicDeviceCombo.Items.Count > 0) MicDeviceCombo.SelectedIndex = 0;
        SpkDeviceCombo.ItemsSource = VoiceChatService.GetOutputDevices();
        if (SpkDeviceCombo.Items.Count > 0) SpkDeviceCombo.SelectedIndex = 0;
    }

    private void OnPeerJoined(PeerDto p)
    {
        // Adds or replaces by id; the whole panel is redrawn even when the peer is in another
        // channel.
        knownPeers[p.Id] = p;
        RebuildParticipants();
    }

    private void OnPeerLeft(int id)
    {
        knownPeers.Remove(id);
        peerTiles.Remove(id);
        RebuildParticipants();
    }

    private void OnPeerChannelChanged(int id, int channelId)
    {
        // The record is copied with only its channel changed; an unknown id is ignored, but the
        // panel is still redrawn.
        if (knownPeers.TryGetValue(id, out var p)) knownPeers[id] = p with { ChannelId = channelId };
        RebuildParticipants();
    }

    private void OnChannelCreated(ChannelDto ch) => AddChannelButton(ch);

    private void OnChatReceived(ChatDto msg) => AppendChatMessage(msg.Avatar, msg.Nick, msg.Text, msg.Ts);

    private void OnDisconnected(string reason)
    {
        // The dictionaries keep their contents here and are only cleared by the next Welcome.
        LoginPanel.Visibility = Visibility.Visible;
        MainPanel.Visibility = Visibility.Collapsed;
        LoginStatusText.Text = reason;
        ConnectBtn.IsEnabled = true;
    }

    private void OnPeerSpeaking(int id, bool speaking)
    {
        // Only peers with a drawn tile get an indicator, and a redraw brings every tile back to
        // the quiet state.
        if (!peerTiles.TryGetValue(id, out var tile)) return;
        tile.AvatarRing.BorderBrush = speaking
            ? (Brush)FindResource("Speaking")
            : Brushes.Transparent;
        tile.StatusText.Text = speaking ? "говорит" : "";
        tile.StatusText.Foreground = (Brush)FindResource(speaking ? "Speaking" : "TextMuted");
    }

    private void AddChannelButton(ChannelDto ch)
    {
        // Skips ids it already knows, so a channel reported by both Welcome and ChannelCreated
        // gets one button.
        if (channelButtons.ContainsKey(ch.Id)) return;
        channelNames[ch.Id] = ch.Name;

        var btn = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 2), Background = Brushes.Transparent,
            Cursor = Cursors.Hand
        };
        var text = new TextBlock
        {
            Text = "#  " + ch.Name, FontSize = 13,
            Foreground = (Brush)FindResource("TextSecondary")
        };
        btn.Child = text;

        btn.MouseLeftButtonUp += async (s, e) => await JoinChannel(ch.Id);
        // Hover only changes the background of channels that are not current, so the selected
        // highlight survives the mouse leaving.
        btn.MouseEnter += (s, e) => { if (currentChannelId != ch.Id) btn.Background = (Brush)FindResource("BgHover"); };
        btn.MouseLeave += (s, e) => { if (currentChannelId != ch.Id) btn.Background = Brushes.Transparent; };

        channelButtons[ch.Id] = btn;
        ChannelsPanel.Children.Add(btn);
    }

    private void SelectChannelVisual(int channelId)
    {
        foreach (var kv in channelButtons)
        {
            bool sel = kv.Key == channelId;
            kv.Value.Background = sel
                ? (Brush)FindResource("BgSelected")
                : Brushes.Transparent;
            if (kv.Value.Child is TextBlock tb)
                tb.Foreground = (Brush)FindResource(sel ? "TextPrimary" : "TextSecondary");
        }
        // The header text only changes when the id has a known name.
        if (channelNames.TryGetValue(channelId, out var name)) CurrentChannelText.Text = name;
    }

    private async Task JoinChannel(int channelId)
    {
        // Clicking the current channel does nothing; otherwise the highlight, own peer entry and
        // tiles change before the server request is awaited.
        if (channelId == currentChannelId) return;
        currentChannelId = channelId;
        SelectChannelVisual(channelId);
        if (knownPeers.TryGetValue(svc.MyId, out var me)) knownPeers[svc.MyId] = me with { ChannelId = channelId };
        RebuildParticipants();
        await svc.JoinChannelAsync(channelId);
    }

    private void NewChannelBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (NewChannelBox.Text == NewChannelPlaceholder)
        {
            NewChannelBox.Text = "";
            NewChannelBox.Foreground = (Brush)FindResource("TextPrimary");
        }
    }

    private void NewChannelBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NewChannelBox.Text))
        {
            NewChannelBox.Text = NewChannelPlaceholder;
            NewChannelBox.Foreground = (Brush)FindResource("TextSecondary");
        }
    }

    private async void NewChannelBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        string name = NewChannelBox.Text.Trim();
        // A blank entry or the untouched placeholder is ignored, and the box is only cleared after
        // the send completes.
        if (string.IsNullOrEmpty(name) || name == NewChannelPlaceholder) return;
        await svc.CreateChannelAsync(name);
        NewChannelBox.Text = "";
        // The placeholder comes back only if the box lost focus during the send. While it keeps
        // focus, it stays empty for the next name.
        if (!NewChannelBox.IsFocused) NewChannelBox_LostFocus(sender, e);
    }

    private void RebuildParticipants()
    {
        // Tiles come out in the dictionary's enumeration order, filtered to the current channel.
        ParticipantsPanel.Children.Clear();
        peerTiles.Clear();
        foreach (var p in knownPeers.Values)
            if (p.ChannelId == currentChannelId) AddPeerTile(p);
    }

    private void AddPeerTile(PeerDto p)
    {
        var root = new Border
        {
            Width = 96, Margin = new Thickness(8), Padding = new Thickness(0, 12, 0, 10),
            Background = (Brush)FindResource("BgCard"),
            CornerRadius = new CornerRadius(12), Cursor = Cursors.Hand
        };

        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

        var avatarRing = new Border
        {
            Width = 60, Height = 60, CornerRadius = new CornerRadius(30),
            BorderThickness = new Thickness(2),
            BorderBrush = Brushes.Transparent,
            Background = (Brush)FindResource("BgHover"),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        avatarRing.Child = new TextBlock
        {
            Text = p.Avatar, FontSize = 26,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var nick = new TextBlock
        {
            Text = p.Nick, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextPrimary"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 2), TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 84
        };

        var status = new TextBlock
        {
            Text = "", FontSize = 10,
            Foreground = (Brush)FindResource("TextMuted"),
            HorizontalAlignment = HorizontalAlignment.Center
        };

        stack.Children.Add(avatarRing);
        stack.Children.Add(nick);
        stack.Children.Add(status);
        root.Child = stack;
        // The closure keeps this peer's id and nick; a click on the client's own tile is ignored
        // by OpenPeerControl.
        root.MouseLeftButtonUp += (s, e) => OpenPeerControl(p.Id, p.Nick, root);
        root.MouseEnter += (s, e) => root.Background = (Brush)FindResource("BgHover");
        root.MouseLeave += (s, e) => root.Background = (Brush)FindResource("BgCard");

        // Registered so OnPeerSpeaking can reach the ring and status text without walking the
        // visual tree.
        peerTiles[p.Id] = new PeerTile { Root = root, AvatarRing = avatarRing, StatusText = status };
        ParticipantsPanel.Children.Add(root);
    }

    private void OpenPeerControl(int peerId, string nick, UIElement anchor)
    {
        if (peerId == svc.MyId) return;
        // Set before the slider value, because setting Value raises ValueChanged, which writes to
        // the peer in openPeerPopupId; in the other order the previous peer would get this peer's
        // volume.
        openPeerPopupId = peerId;
        PeerPopupName.Text = nick;
        PeerVolumeSlider.Value = svc.GetPeerVolume(peerId);
        UpdatePeerMuteBtn(svc.GetPeerMuted(peerId));
        PeerPopup.PlacementTarget = anchor;
        PeerPopup.IsOpen = true;
    }

    private void UpdatePeerMuteBtn(bool muted) => PeerMuteToggleBtn.Content = muted ? "Включить звук" : "Заглушить";

    private void PeerVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignored until a popup has been opened; the slider's double is narrowed to float for the
        // service.
        if (openPeerPopupId is int id) svc.SetPeerVolume(id, (float)e.NewValue);
    }

    private void PeerMuteToggleBtn_Click(object sender, RoutedEventArgs e)
    {
        if (openPeerPopupId is not int id) return;
        // Reads the current state back from the service and inverts it, so the label always
        // follows the service rather than the button.
        bool muted = !svc.GetPeerMuted(id);
        svc.SetPeerMuted(id, muted);
        UpdatePeerMuteBtn(muted);
    }

    private void MicMuteBtn_Click(object sender, RoutedEventArgs e)
    {
        // Flips the service flag, then redraws the icon and colour from the new value.
        svc.MicMuted = !svc.MicMuted;
        UpdateMicButton();
    }

    private void SpkMuteBtn_Click(object sender, RoutedEventArgs e)
    {
        svc.SpeakerMuted = !svc.SpeakerMuted;
        UpdateSpkButton();
    }

    private void UpdateMicButton()
    {
        // The glyph and the Danger colour both come from the same flag, so icon and colour always
        // agree.
        MicMuteBtn.Content = svc.MicMuted ? "\uE721" : "\uE720";
        MicMuteBtn.Foreground = svc.MicMuted
            ? (Brush)FindResource("Danger")
            : (Brush)FindResource("TextSecondary");
    }

    private void UpdateSpkButton()
    {
        SpkMuteBtn.Content = svc.SpeakerMuted ? "\uE74F" : "\uE767";
        SpkMuteBtn.Foreground = svc.SpeakerMuted
            ? (Brush)FindResource("Danger")
            : (Brush)FindResource("TextSecondary");
    }

    private void MicDeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected, and that case is not passed on; otherwise
        // the index is the position in the list from GetInputDevices.
        if (MicDeviceCombo.SelectedIndex >= 0) svc.SetInputDevice(MicDeviceCombo.SelectedIndex);
    }

    private void SpkDeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SpkDeviceCombo.SelectedIndex >= 0) svc.SetOutputDevice(SpkDeviceCombo.SelectedIndex);
    }

    private void AppendChatMessage(string avatar, string nick, string text, long ts)
    {
        // ts is Unix milliseconds, shown as 24-hour local time; a message sent at 14:05 local time
        // shows as "14:05".
        string timeStr = DateTimeOffset.FromUnixTimeMilliseconds(ts).ToLocalTime().DateTime.ToString("HH:mm");

        var wrap = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };

        var header = new TextBlock { Margin = new Thickness(2, 0, 0, 4) };
        header.Inlines.Add(new System.Windows.Documents.Run($"{avatar} {nick}  ")
        {
            Foreground = (Brush)FindResource("TextPrimary"),
            FontWeight = FontWeights.SemiBold, FontSize = 12
        });
        header.Inlines.Add(new System.Windows.Documents.Run(timeStr)
        {
            Foreground = (Brush)FindResource("TextMuted"),
            FontSize = 10
        });

        var bubble = new Border
        {
            Background = (Brush)FindResource("BgCard"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8, 12, 8)
        };
        bubble.Child = new TextBlock
        {
            Text = text, Foreground = (Brush)FindResource("TextPrimary"),
            FontSize = 13, TextWrapping = TextWrapping.Wrap
        };

        wrap.Children.Add(header);
        wrap.Children.Add(bubble);
        ChatMessagesPanel.Children.Add(wrap);
        // Queued at ContextIdle so it runs after layout has measured the new message; scrolling at
        // once could stop just above it.
        Dispatcher.BeginInvoke(new Action(() => ChatScroll.ScrollToBottom()),
            System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private async void SendChatBtn_Click(object sender, RoutedEventArgs e) => await SendChatText();

    private async void ChatInputBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await SendChatText();
    }

    private async Task SendChatText()
    {
        string text = ChatInputBox.Text.Trim();
        if (string.IsNullOrEmpty(text)) return;
        // Cleared before the await, so a second Enter during a slow send finds the box empty and
        // sends nothing.
        ChatInputBox.Text = "";
        await svc.SendChatAsync(text);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Called after the base close handling, once the window is already gone.
        svc.Dispose();
    }

    /// <summary>
    /// Holds the parts of one participant tile so the speaking indicator can be changed in place.
    /// </summary>
    private class PeerTile { public Border Root = null!; public Border AvatarRing = null!; public TextBlock StatusText = null!; }
}
