/*
 * Immutable snapshot of one captured audio chunk, tagged with its source and capture time.
 */
using System;
using NAudio.Wave;

namespace SoldeLix.Models;

public sealed record CapturedAudioBuffer(
    AudioSource Source,
    byte[] Buffer,
    int BytesRecorded,
    WaveFormat WaveFormat,
    DateTimeOffset CapturedAtUtc);
