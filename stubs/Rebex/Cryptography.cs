// Stand-in for the library's algorithm registry, which can't be had here. Register keeps the
// factory; EllipticCurveAlgorithm is a plain stand-in, since Mono has no elliptic-curve classes
// and nothing here asks the registry for one.
using System;

namespace Rebex.Security.Cryptography
{
    public static class AsymmetricKeyAlgorithm
    {
        private static Func<string, object> _factory;

        public static void Register(Func<string, object> factory)
        {
            _factory = factory;
        }
    }

    public static class EllipticCurveAlgorithm
    {
        public static object Create(string algorithmName)
        {
            return null;
        }
    }
}
