// The release region has one type under two names: the game compares GameGlobals.Region both with
// ReleaseRegion values and with GameGlobals.RegionEnum values, so ReleaseRegion names that enum.
global using ReleaseRegion = GameGlobals.RegionEnum;
