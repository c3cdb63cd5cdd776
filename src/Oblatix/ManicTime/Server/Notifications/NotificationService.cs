using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Notifications;

public enum NotificationKind
{
    Subscription,
    SavedSearch,
    Alert,
}

/// <summary>
/// A notification subscription, saved search or alert of a recipient.
/// </summary>
public record Notification(NotificationKind Kind, int RecipientUserId, string Name);

/// <summary>
/// Each delete narrows by kind and by the recipient's user id only.
/// </summary>
public class NotificationService : InMemoryStore<Notification>
{
    /// <summary>
    /// Subscriptions only; saved searches and alerts of the same recipient stay.
    /// </summary>
    public Task DeleteSubscriptionsForRecipientAsync(UserEntity recipient, CancellationToken cancellationToken)
        => RemoveWhereAsync(a => a.Kind == NotificationKind.Subscription && a.RecipientUserId == recipient.UserId);

    public Task DeleteSavedSearchesForRecipientAsync(UserEntity recipient, CancellationToken cancellationToken)
        => RemoveWhereAsync(a => a.Kind == NotificationKind.SavedSearch && a.RecipientUserId == recipient.UserId);

    public Task DeleteAlertsForRecipientAsync(UserEntity recipient, CancellationToken cancellationToken)
        => RemoveWhereAsync(a => a.Kind == NotificationKind.Alert && a.RecipientUserId == recipient.UserId);

    /// <summary>
    /// Removes all three kinds for the user at once.
    /// </summary>
    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) => RemoveWhereAsync(a => a.RecipientUserId == userId);
}
