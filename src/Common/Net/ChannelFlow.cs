namespace Common.Net;

// ToHost: only the master acts, on any sender. FromHost: accepted only from the master.
internal enum ChannelFlow
{
    ToHost,
    FromHost,
}
