/*
 * Declares the licensing vocabulary: evaluation kinds, activation and registration states, license
 * types, two flag sets, and IRegistrationDataProvider, which supplies a key blob, product ids,
 * per-product editions and legacy license counts.
 */
namespace GaltaVan.Licensing {
    using System.Collections.Generic;
    using System.Security.Cryptography;
    
    
    internal enum EvaluationType {
        
        UsageDays,
        
        ExpirationDate,
    }
    
    internal interface IRegistrationDataProvider {
        
        byte[] GetCryptoKeyBlob();
        
        int GetProductEdition(uint productId);
        
        ICollection<uint> GetProductIds();

        /// <summary>
        /// trimmedRegistrationKey is an out parameter, so every implementation must assign it
        /// before returning.
        /// </summary>
        int GetLegacyLicenseCount(
                            uint productId, 
                            string registrationName, 
                            string registrationKey, 
                            out string trimmedRegistrationKey);
    }

    /// <summary>
    /// -2147483648 is int.MinValue, the sign bit alone, and Mask -256 is 0xFFFFFF00, the upper 24
    /// bits; SuppressExpiryMessage therefore lies inside Mask while the low byte stays outside it.
    /// </summary>
    internal enum ClientRegistrationFlags {
        
        SuppressExpiryMessage = -2147483648,
        
        Mask = -256,
    }

    /// <summary>
    /// Each member is a distinct power of two within the byte, so values combine bitwise, e.g.
    /// RequiresActivation | IsTestLicense = 18; without [Flags], ToString prints such combinations
    /// as a number.
    /// </summary>
    internal enum RegistrationFlags : byte {
        
        EvaluationExtension = 1,
        
        RequiresActivation = 2,
        
        RequiresHardwareActivation = 4,
        
        RequiresUpgradeKey = 8,
        
        IsTestLicense = 16,
    }

    internal enum ActivationState {
        
        NotActivated = 0,

        Activated = 1,
        
        Revoked = 2
    }

    internal enum RegistrationState {
        
        EvaluatingProfessional,
        
        EvaluatingStandard,
        
        EvaluationExpired,
        
        RegisteredProfessional,
        
        RegisteredStandard,
        
        EvaluatingEnterprise,
        
        RegisteredEnterprise,
    }
    
    internal enum LicenseType : short {

        Named,

        Site,

        Enterprise,

        Training,
    }
}
