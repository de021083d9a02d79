/*
 * Declares enums for the header fields of an SNTP packet: leap indicator, stratum, mode, version
 * and reference identifier, each holding the value placed in that field.
 */
using System;

namespace amazon.lib.SNTP
{
    /// <summary>
    /// Values 0 to 3 fill the two-bit leap indicator field.
    /// </summary>
    public enum LeapIndicator
    {
        NoWarning = 0,                  //No warning
        LastMinute61Seconds = 1,        // Last minute has 61 seconds
        LastMinute59Seconds = 2,        // Last minute has 59 seconds
        Alarm = 3                       // Alarm Condition (clock not synchronized)
    }

    /// <summary>
    /// Each member's value equals its stratum number: 0 unspecified, 1 primary, 2 to 15 secondary.
    /// </summary>
    public enum Stratum
    {
        Unspecified = 0,
        Primary = 1,
        Secondary = 2,
        Secondary3 = 3,
        Secondary4 = 4,
        Secondary5 = 5,
        Secondary6 = 6,
        Secondary7 = 7,
        Secondary8 = 8,
        Secondary9 = 9,
        Secondary10 = 10,
        Secondary11 = 11,
        Secondary12 = 12,
        Secondary13 = 13,
        Secondary14 = 14,
        Secondary15 = 15
    }

    /// <summary>
    /// Values 0 to 7 cover the whole three-bit mode range, so every field value has a name.
    /// </summary>
    public enum Mode
    {
        Reserved = 0,
        SymmetricActive = 1,
        SymmetricPassive = 2,
        Client = 3,
        Server = 4,
        Broadcast = 5,
        ReservedNTPControl = 6,
        ReservedPrivate = 7
    }

    /// <summary>
    /// Only versions 3 and 4 are named; casting another value gives an unnamed enum value, not an
    /// error.
    /// </summary>
    public enum VersionNumber
    {
        Version3 = 3,
        Version4 = 4
    }

    /// <summary>
    /// Backed by uint so each member holds the whole 32-bit reference identifier.
    /// </summary>
    public enum ReferenceIdentifier : uint
    {
        LOCL = 0x4C4F434C,      // Uncalibrated local clock
        // Primary (stratum 1) servers
        PPS = 0x50505300,       // Pulse-per-second
        ACTS = 0x41435453,      // NIST dialup modem
        USNO = 0x55534E4F,      // USNO modem
        PTB = 0x50544200,       // PTB (Germany) modem
        TDF = 0x54444600,       // Allouis (France) radio 164 kHz
        DCF = 0x44434600,       // Mainflingen (Germany) radio 77.5 kHz
        MSF = 0x4D534600,       // Rugby (UK) radio 60 kHz
        WWV = 0x57575600,       // Fort Collins (US) radio 2.5, 5, 10, 15, 20 MHz
        WWVB = 0x57575642,      // Boulder (US) radio 60 kHz
        WWVH = 0x57575648,      // Kaui Hawaii (US) radio 2.5, 5, 10, 15 MHz
        CHU = 0x43485500,       // Ottawa (Canada) radio 3330, 7335, 14670 kHz
        LORC = 0x4C4F5243,      // LORAN-C radionavigation
        OMEG = 0x4F4D4547,      // OMEGA radionavigation
        GPS = 0x47505300,       // Global Positioning Service
        GOES = 0x474F4553,      // Geostationary Orbit Environment Satellite       
    }
}
