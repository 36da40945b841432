// Stand-in for the package Xam.Plugin.Geolocator (Plugin.Geolocator), which no registry here
// serves: the position that the device hands in. With none handed in, no location service is
// available. Only the members that TelroRel uses.
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
    }
}

namespace Plugin.Geolocator
{
    public class CrossGeolocator
    {
        public static CrossGeolocator Current { get; } = new CrossGeolocator();

        /// <summary>
        /// What the device's location service reports; null when it has none.
        /// </summary>
        public Position Position { get; set; }
        public bool IsGeolocationEnabled { get; set; } = true;
        public bool IsGeolocationAvailable
        {
            get { return Position != null; }
        }

        public Task<Position> GetPositionAsync(TimeSpan timeout, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return Task.FromResult(Position);
        }
    }
}
