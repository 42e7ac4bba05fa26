using System;
using LibVLCSharp.Shared;

namespace WelbeTia.Services
{
    /// <summary>The one LibVLC instance of the process, made on first use and shared by every player.</summary>
    public static class VlcProvider
    {
        private static readonly Lazy<LibVLC> _instance = new(() =>
        {
            Core.Initialize();
            return new LibVLC();
        });

        public static LibVLC Instance => _instance.Value;
    }
}
