using System.Net.Http;
using PriraRix.Mfp.Core.Models;

namespace PriraRix.Mfp.Core.Vendors;

public enum Vendor { Unknown, KonicaMinolta, Lexmark, Cylarel }
