/*
 * Immutable positional records holding peer, channel and chat message data, compared by value.
 */
namespace VoiceChat.Wpf
{
    public record PeerDto(int Id, string Nick, string Avatar, int ChannelId);
    public record ChannelDto(int Id, string Name);
    public record ChatDto(int FromId, string Nick, string Avatar, string Text, long Ts);
}
