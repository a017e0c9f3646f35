/*
 * Lists the recognised device vendors; Unknown is the enum's default zero value.
 */
namespace PriraRix.Mfp.Core.Vendors;

public enum Vendor { Unknown, KonicaMinolta, Lexmark, Cylarel }
