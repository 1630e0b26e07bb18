/*
 * Serializable pair matching a character string to a blendshape name.
 */
using System;
using UnityEngine;

namespace LORRIVEX
{
    [Serializable]
    public sealed class PhonemeBlendshape
    {
        public string character;
        public string blendshape;
    }
}
