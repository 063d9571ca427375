using System;
using Security.Serialization;
using Microsoft.CSharp;
using System.CodeDom.Compiler;
using Common;
namespace Security.Interfaces.Factory{
/// <summary>Represents the definition of interfaces and objects being used by the signing tool and crededentials manager to generate serialization code for them at runtime and create instances of objects implementing those interfaces with other remote services  </summary>
[ObjectFactory] public interface IKeyStoreSerializationCodeGenerator{
/// <summary>Gets or Sets the Location where generated code sources should be placed.</summary>
string  SourceDestination{get;set;}
/// <summary> Gets or sets the root namespace that will be used for generated proxies </summary>
string Namespace{get;set;}
/// <summary>Gets the proxy type for an interface.</summary>
Type GetProxy(Type itf);
/// <summary>Gets the stub type that will support the proxy </summary>
Type GetStub(Type itf);}}
