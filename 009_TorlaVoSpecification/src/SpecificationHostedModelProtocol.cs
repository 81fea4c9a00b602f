/*
 * Defines the request and response records exchanged with a hosted layout model, and checks a
 * request against a profile and fixed limits. Validate checks the profile first, then throws
 * InvalidDataException for any request kind, id, profile or prompt outside them.
 */
using System.IO;

namespace TorlaVo.Specification;

public static class SpecificationHostedModelProtocol
{
    public const string RequestKind = "torlavo.specification.layout-model-request.v1";
    public const string ArrangeRequestKind = "torlavo.specification.arrange-request.v1";
    public const int MaximumArrangeRequests = 2;
    public const int MaximumPromptCharacters = 131072;
    public const int MaximumResponseCharacters = 131072;
    public const int MaximumLineCharacters = 790528;
    public const int MaximumRequests = 12;

    public static void Validate(Request request,SpecificationHostedLayoutProfile profile)
    {
        // Runs before the request checks, so a profile problem surfaces before any request field
        // is compared.
        profile.Validate();
        // Id must lie in 1 to 12 inclusive, so 0 and 13 both fail; a blank prompt or one over
        // 131072 characters also fails.
        if (request.Kind is not (RequestKind or ArrangeRequestKind)
            || request.Id is < 1 or > MaximumRequests
            || profile.Identity != request.Profile
            || string.IsNullOrWhiteSpace(request.Prompt)
            || request.Prompt.Length>MaximumPromptCharacters)
            throw new InvalidDataException("The hosted layout request does not match its reviewed model profile or limits.");
    }

    public sealed record Request(string Kind,int Id,string Profile,string Prompt);

    public sealed record Response(int Id,string Content,string Error);
}
