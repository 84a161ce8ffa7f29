/*
 * Holds the signer key table that the setup entry point passes to SetupOperations. The table maps
 * a key identifier to PEM public key text, and SetupOperations hands it to
 * LauncherUpdateStore.VerifyEnvelope with every signed manifest it checks.
 */
using System.Collections.Generic;

namespace Cyleren.Launcher.Desktop;

internal static class TrustedSigners
{
    /// <summary>
    /// Built once when the type initializes and exposed only through a read-only interface; it
    /// holds exactly one entry.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> Keys=new Dictionary<string, string>{ ["release-5596507afffc7806"]="-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAyGYPX1MQs17RW1Lg5ETZ\nHQ3bPlJtiNZK49R559eztTl1pIVOBTxZWRBDkdwaxMtmgODVfvjm6iS3M+i7F2L/\nzmHIA3zaQr8Fh9AIPCgawBjxdlOEeTWYngt8seEpneJE62+y62Avy43t3/WyXgJu\nPrB0sViCE/XER05yla8PUxzqGe18kJtnT88ngpmI/gKcvw1dt/hNpfwSb3l3zS4M\nguQ58O4qLV/b21ulI3qmoFE5M6uZn2iRHwfKiWFTlBXd2sLRgf9ztNCnR8ilJUCf\nOX5J9ia84WnNIA1HnUF3lSPbMtr+Pdfh6Ts0fx+F9WZedgDHp85H3pHds/sWrcYb\n6JBV45RnLX9GvltkqFdPHykRIjEdVVidTzEW/64KRqOi+8GuRjst1jElWcUVr/M9\nmcIPSizhjaSnCYnA+rAvMmYGTDG1TprjAX5MdOhUDD4KB4RzNlPGEKcKQ8ST42lY\nfVIGzpkse0hXXtv3gd+vyLwi3bHXr+sPS3EP9F7aj7H1AgMBAAE=\n-----END PUBLIC KEY-----" }; }
