/*
 * Declares one asynchronous operation taking a user id and returning an integer.
 */
namespace Helix.Core.Contracts.Services;

public interface IAutopilotService
{
    Task<int> AssignUnclaimedIssuesAsync(long helixUserId, CancellationToken cancellationToken = default);
}
