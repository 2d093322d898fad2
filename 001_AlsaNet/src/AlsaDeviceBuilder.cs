using Alsa.Net.Internal;

namespace Alsa.Net;

public static class AlsaDeviceBuilder
{
    /// <summary>
    ///     创建
    /// </summary>
    /// <param name="settings">设置</param>
    /// <param name="uuid">唯一标识</param>
    /// <returns></returns>
    public static ISoundDevice Create(SoundDeviceSettings settings, string uuid)
    {
        // Always builds a UnixSoundDevice from the given settings and uuid.
        return new UnixSoundDevice(settings, uuid);
    }
}
