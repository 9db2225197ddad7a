/*
 * Declares the public-key algorithm choice and interfaces for writing key bytes, signing data and
 * verifying it against expected bytes.
 */
using System.Security.Cryptography;
using Renvetec.Core;

namespace Renvetec.Security
{
    public enum PublicKeyAlgorithm
    {
        DSA,
        RSA
    }

    public interface IKeyWriter
    {
        void Write(byte[] bi);
    }

    public interface ISigner
	{
        byte[] Sign(byte[] data);
	}

    public interface IVerifier
    {
        void Verify(byte[] data, byte[] expected);
    }

   
}
