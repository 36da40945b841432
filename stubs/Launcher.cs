// Stand-in for Xamarin.Essentials' Launcher: the served package's portable build throws
// NotImplementedInReferenceAssemblyException on every call, so the address is handed to the
// platform through Xamarin.Forms (Device.OpenUri).
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        public static Task OpenAsync(Uri uri)
        {
            Device.OpenUri(uri);
            return Task.CompletedTask;
        }
    }
}
