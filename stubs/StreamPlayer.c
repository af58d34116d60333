/*
 * Plain stand-in for StreamPlayer.dll, the native video and AirPlay renderer that CastServer plays
 * the phone's screen through, which can't be had here. Each export accepts its call and returns 0;
 * nothing is rendered. Builds as StreamPlayer.dll on Windows and as libStreamPlayer.so with gcc.
 */
#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

typedef void (*network_state_callback)(int state);
typedef void (*player_callback)(void);

EXPORT int start_android_player(void *handle, short keep_aspect, int video_port, int audio_port,
                                network_state_callback network_statechange_callback)
{
    return 0;
}

EXPORT int stop_android_player(void) { return 0; }

EXPORT int start_ios_player(const char *airplay_name, void *handle, short keep_aspect, short quality,
                            short enable_audio, player_callback start_callback, player_callback stop_callback)
{
    return 0;
}

EXPORT int stop_ios_player(void) { return 0; }

EXPORT void crop_player(float x, float y, float w, float h) {}

EXPORT void set_audio_channel(int channel) {}
