/*
 * Exposes a single Config object through a read-only property.
 */
namespace Helix.Core.Contracts.Services;

public interface IConfigService
{
    Config Config { get; }
}
