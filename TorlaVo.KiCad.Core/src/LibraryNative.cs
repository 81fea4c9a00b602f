/*
 * Holds native library management data: a credential pairing a connection with a token and UTC
 * expiry, and a command capturing HTTP method, path, optional JSON payload, expected version and
 * idempotency key. Both override ToString to leave out the token and request details.
 */
using System; using System.Net.Http; using System.Net.Http.Headers; using System.Text; using System.Text.Json; using System.Text.RegularExpressions;
namespace TorlaVo.KiCad.Core{
public sealed class LibraryNativeCredential:IDisposable{
public LibraryNativeConnection Connection{get;}public Guid CredentialId{get;}public DateTime ExpiresAtUtc{get;}internal string? Token{get;private set;}internal object Identity{get;}internal string AccountId{get;}
internal LibraryNativeCredential(object identity,string accountId,LibraryNativeConnection connection,Guid credentialId,string token,DateTime expiresAtUtc){Identity=identity;AccountId=accountId;Connection=connection;CredentialId=credentialId;Token=token;ExpiresAtUtc=expiresAtUtc;}
/// <summary>
/// Dispose only sets Token to null, so later readers of Token must handle null.
/// </summary>
public override string ToString()=>$"Native library connection {Connection.ConnectionId:D}; credential [redacted]; expires {ExpiresAtUtc:u}";public void Dispose()=>Token=null;
}
public sealed class LibraryNativeCommand{internal object Identity{get;}internal LibraryContext Context{get;}internal HttpMethod Method{get;}internal string Path{get;}internal JsonElement? Payload{get;}internal Guid? ConnectionId{get;}internal bool ReturnsCredential{get;}
/// <summary>
/// The version parameter fills ExpectedVersion and key fills IdempotencyKey. ReturnsCredential
/// stays false unless credential is passed as true.
/// </summary>
public long? ExpectedVersion{get;}public string? IdempotencyKey{get;}internal LibraryNativeCommand(object identity,LibraryContext context,HttpMethod method,string path,JsonElement? payload,Guid? connectionId,long? version,string? key,bool credential=false){Identity=identity;Context=context;Method=method;Path=path;Payload=payload;ConnectionId=connectionId;ExpectedVersion=version;IdempotencyKey=key;ReturnsCredential=credential;}
/// <summary>
/// Returns a fixed string, so no path, payload or identity appears.
/// </summary>
public override string ToString()=>"Frozen native library management request [no credential]";
}
}
