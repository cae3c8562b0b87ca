namespace ExtendedPortalSystem
{
    internal enum TravelMode { Vanilla, XPortal, TargetPortal }

    internal enum LogVerbosity { Error, Warning, Info, Debug }

    internal enum OnOff { Off, On }

    internal enum PortalAccess { Allowed, Disabled, ItemBlocked, KeyMissing }
}
