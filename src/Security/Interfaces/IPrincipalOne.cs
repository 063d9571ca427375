/*
 * Extends the key-loading principal contract with two read-only names: a primary one and a
 * qualified one.
 */
using System.Xml.Serialization;
using Security.Interfaces;
using Security.Interfaces.KeyStores;
using Security.Interfaces.Certificates;
using Security.Interfaces.Principals;
namespace Security.Interfaces{public interface IPrincipalOne:IPrincipalKeyLoad{
#region Attributes
string PrimaryName{ get;}string QualifiedName { get; }
#endregion
}}
