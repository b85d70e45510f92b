/*
 * Defines four verb lanes: Action, GeneratedFirstQuery, Dialogue and Control, valued zero to
 * three.
 */
using System;
using UnityEngine;
using VoiceEngine.Parsing;
using VoiceEngine.Speech;

namespace VoiceEngine.Commands
{
    public enum VerbLane
    {
        Action,
        GeneratedFirstQuery,
        Dialogue,
        Control,
    }
}
