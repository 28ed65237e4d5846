/*
 * Records the default communications microphone through the shared WASAPI capture base.
 */
using NAudio.CoreAudioApi;
using SoldeLix.Models;

namespace SoldeLix.Recording;

public sealed class MicCaptureService() : WasapiCaptureService(
    new WasapiCapture(DefaultDevice(DataFlow.Capture, Role.Communications)), AudioSource.Microphone);
