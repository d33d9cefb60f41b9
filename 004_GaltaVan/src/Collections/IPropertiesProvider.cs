/*
 * Declares a contract of two string-taking members, one returning string, one bool.
 */
namespace GaltaVan.Collections {
    
    
    public interface IPropertiesProvider {
        
        string ExpandProperties(string value);
        
        bool HasAnyProperty(string value);
    }
}
