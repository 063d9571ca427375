using System;
namespace Communication.Interfaces{
/// <summary>This is a service to detect Brute-force attempts against a Service and throttles automated responses</summary>
public interface INetworkClientMonitor{
/// <summary>Represents the IP Address of whom this NetworkClientMonitor is monitoring</summary>
string ClientIP{get;}
/// <summary>Returns true if this client is blocked</summary>
bool IsBlocked{get;}
/// <summary>Returns the time until which this client is blocked.</summary>
DateTime BlockedUntil{get;}
/// <summary>Registers a security event with the Monitor in order to ban the client in case of return </summary>
void ReportEvent(bool success,string eventkey=null);
}}
