/*
 * Serializable display data for one hunger type, holding its icon.
 */
using System;
using UnityEngine;

namespace LORRIVEX
{
    [Serializable]
    public class HungerTypeInfo
    {
        public Sprite icon;
    }
}
