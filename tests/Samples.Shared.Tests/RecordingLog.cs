/*
 * Keeps logged lines in memory for assertions; every access locks Lines, because messages may
 * arrive from a scanner thread while a test reads them.
 */
using System;
using System.Collections.Generic;
using Velvavel.Twain.Samples.Shared;

/// <summary>Test helper: keeps every line that the library logs.</summary>
public sealed class RecordingLog : IAppLog
{
    public readonly List<string> Lines = new List<string>();
    public void Info(string message) { lock (Lines) Lines.Add(message); }
    public void Error(string message, Exception exception) { lock (Lines) Lines.Add(message + " " + exception?.Message); }
    public bool Contains(string text) { lock (Lines) return Lines.Exists(line => line.Contains(text)); }
}
