/*
 * Builds EntityValues for legacy folder, group, group-list and activity resources. Legacy ids that
 * point to other entities are turned into entity ids through dictionaries of Change keyed by
 * legacy id. A referenced folder, group or group list must already be in its dictionary before a
 * dependent entity is built. Groups and activities also unpack their legacy XML text data through
 * LegacyEntityTextDataHelper, and the fixed fields are appended after it. Every result goes
 * through EntityValues.CreateNonNullValues.
 */
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Serialization;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using System.Dynamic;

namespace Oblatix.ManicTime.Server.LegacyTimelines
{
    public static class LegacyEntityValueFactory
    {
        public static EntityValues CreateFolder(FolderResource folder)
        {
            return EntityValues.CreateNonNullValues(new[]
            {
                new KeyValuePair<string, object?>("name", folder.DisplayName),
                new KeyValuePair<string, object?>("color", folder.Color),
                new KeyValuePair<string, object?>("key", folder.DisplayKey),
            });
        }

        public static EntityValues CreateGroup(GroupResource group, Dictionary<string, Change> folders)
        {
            var valuesForTextData = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();
            // The display name is added only when the text data has no "name" entry or that entry
            // is null, so a name taken from the text data wins.
            if (valuesForTextData.All(a => a.Key != "name" || a.Value is null))
            {
                valuesForTextData = valuesForTextData.Append(new KeyValuePair<string, object?>("name", group.DisplayName)).ToArray();
            }
            var values = valuesForTextData
                .Append(new KeyValuePair<string, object?>("color", group.Color))
                .Append(new KeyValuePair<string, object?>("skipColor", group.SkipColor))
                .Append(new KeyValuePair<string, object?>("icon16", group.Icon16))
                .Append(new KeyValuePair<string, object?>("icon32", group.Icon32))
                .Append(new KeyValuePair<string, object?>("folderId", group.FolderId != null ? folders[group.FolderId].EntityId : null))
                .Append(new KeyValuePair<string, object?>("key", group.DisplayKey))
                .ToArray();
            return EntityValues.CreateNonNullValues(values);
        }

        public static EntityValues CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups)
        {
            return EntityValues.CreateNonNullValues(new[]
            {
                new KeyValuePair<string, object?>("color", groupList.Color),
                new KeyValuePair<string, object?>("groupIds", groupList.GroupIds.Select(a => groups[a].EntityId).ToArray()),
            });
        }

        public static EntityValues? CreateActivity(
            ActivityResource activity,
            bool setName,
            Dictionary<string, Change> groups,
            Dictionary<string, Change> groupLists)
        {
            // When CreateValidOrNull gives no interval for the start and end times, no values are
            // built and the caller receives null.
            var timeInterval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
            if (timeInterval is null)
            {
                return null;
            }
            var values = LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
                .Append(new KeyValuePair<string, object?>("name", setName ? activity.DisplayName : null))
                .Append(new KeyValuePair<string, object?>("groupId", activity.GroupId != null ? groups[activity.GroupId].EntityId : null))
                .Append(new KeyValuePair<string, object?>("groupListId", activity.GroupListId != null ? groupLists[activity.GroupListId].EntityId : null))
                .Append(new KeyValuePair<string, object?>("isActive", activity.IsActive))
                .Append(timeInterval.CreateFieldValue())
                .ToArray();
            return EntityValues.CreateNonNullValues(values);
        }
    }
}
