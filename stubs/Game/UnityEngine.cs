/*
 * Plain stand-in for the Unity engine, which no registry serves: the frame counter, which the
 * example advances as frames pass, and the quit event, raised by Quit when the game quits.
 */
using System;

namespace UnityEngine
{
    public static class Time { public static int frameCount; }

    public static class Application
    {
        public static event Action quitting;
        public static void Quit() => quitting?.Invoke();
    }
}
