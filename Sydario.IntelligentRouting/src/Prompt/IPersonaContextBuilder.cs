namespace Sydario.IntelligentRouting.Prompt;

/// <summary>
/// Gathers the persona (agent name, how to address the user, tone, detail, bond) for a user.
/// </summary>
public interface IPersonaContextBuilder
{
    /// <summary>The user's persona context; defaults where nothing is known.</summary>
    Task<PersonaContext> BuildAsync(string userId, CancellationToken cancellationToken = default);
}
