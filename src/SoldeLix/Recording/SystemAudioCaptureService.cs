/*
 * Records what the default multimedia playback device plays, using WASAPI loopback capture.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SoldeLix.Models;

namespace SoldeLix.Recording;

public sealed class SystemAudioCaptureService() : WasapiCaptureService(
    new WasapiLoopbackCapture(DefaultDevice(DataFlow.Render, Role.Multimedia)), AudioSource.SystemOutput);
