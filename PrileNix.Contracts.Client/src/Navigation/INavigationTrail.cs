/*
 * Contract for tracking navigation steps, following links and going back.
 */
namespace PrileNix.Contracts.Client.Navigation;

public interface INavigationTrail
{
  TrailStep Back { get; }
  bool ConsumeReturn(string uri);
  Task FollowAsync(string href);
  Task GoBackAsync();
  event Action? Changed;
}
