using System.Dynamic;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Serialization;
using Xunit;

namespace Backend.Tests;

public class LegacyTimelinesTests
{
    [Fact]
    public void Text_data_xml_gives_camel_case_values()
    {
        // The leading byte-order mark must be accepted. Names become camelCase and the numeric
        // RelatedActivityId becomes an int. The empty element and IsOvernightActivity do not
        // appear in the result.
        var values = LegacyEntityTextDataHelper.GetValuesFromTextData(
            "\ufeff<TagActivityTextData><Notes>n</Notes><Empty /><IsOvernightActivity>true</IsOvernightActivity><RelatedActivityId>42</RelatedActivityId><BillingCode>x</BillingCode></TagActivityTextData>");
        Assert.Equal(new Dictionary<string, object> { ["notes"] = "n", ["relatedActivityId"] = 42, ["billingCode"] = "x" }, values.ToDictionary(a => a.Key, a => a.Value));
        // A RelatedActivityId that is not a number stays a string.
        Assert.Equal("abc", LegacyEntityTextDataHelper.GetValuesFromTextData("<R><RelatedActivityId>abc</RelatedActivityId></R>").Single().Value);
        // Null text data gives an empty sequence, not null.
        Assert.Empty(LegacyEntityTextDataHelper.GetValuesFromTextData(null));
    }

    [Fact]
    public void Values_give_text_data_xml_for_known_schemas_only()
    {
        dynamic other = new ExpandoObject();
        other.billingCode = "x";
        // The element order is fixed: BillingCode from the extra values, then RelatedActivityId,
        // then Notes.
        Assert.Equal("<TagActivityTextData><BillingCode>x</BillingCode><RelatedActivityId>7</RelatedActivityId><Notes>n</Notes></TagActivityTextData>",
            LegacyEntityTextDataHelper.GetTextDataFromActivity(ChangeLogSchemas.Tag.Type.Name, "Activity", 7, "n", other));
        Assert.Equal("<ApplicationGroupTextData><BillingCode>x</BillingCode></ApplicationGroupTextData>",
            LegacyEntityTextDataHelper.GetTextDataFromGroup(ChangeLogSchemas.Application.Type.Name, "Group", other));
        // An unknown schema gives null rather than empty XML.
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromGroup("Unknown", "Group", other));
        // For Document activities with no values, the result is null.
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromActivity(ChangeLogSchemas.Document.Type.Name, "Activity", null, null, new ExpandoObject()));
    }

    private static readonly Dictionary<string, Change> Groups = new() { ["g1"] = new Change("group-entity") };

    [Fact]
    public void Folders_groups_and_group_lists_map_their_ids()
    {
        Assert.Equal(new Dictionary<string, object> { ["name"] = "Folder", ["key"] = "F" },
            LegacyEntityValueFactory.CreateFolder(new FolderResource { DisplayName = "Folder", DisplayKey = "F" }).Values);

        var group = LegacyEntityValueFactory.CreateGroup(
            new GroupResource { DisplayName = "Shown", TextData = "<T><Name>From text</Name></T>", Color = "red", FolderId = "f1" },
            new Dictionary<string, Change> { ["f1"] = new Change("folder-entity") });
        // The name from the text data wins over DisplayName. FolderId is replaced by the entity id
        // of the mapped folder change.
        Assert.Equal(new Dictionary<string, object> { ["name"] = "From text", ["color"] = "red", ["folderId"] = "folder-entity" }, group.Values);
        // Without text data, DisplayName is used. An empty folder map is enough when FolderId is
        // unset.
        Assert.Equal("Shown", LegacyEntityValueFactory.CreateGroup(new GroupResource { DisplayName = "Shown" }, new()).Values["name"]);

        // Each group id is translated through the map to its entity id.
        Assert.Equal(new[] { "group-entity" }, LegacyEntityValueFactory.CreateGroupList(new GroupListResource { GroupIds = ["g1"] }, Groups).Values["groupIds"]);
    }

    [Fact]
    public void Activities_need_a_valid_interval()
    {
        var start = new DateTimeOffset(2026, 1, 1, 9, 0, 0, TimeSpan.Zero);
        var activity = new ActivityResource { DisplayName = "Shown", TextData = "<T><Name>From text</Name></T>", StartTime = start, EndTime = start.AddHours(1), GroupId = "g1", IsActive = true };

        // With false, the name from the text data is used. With true, DisplayName is kept.
        var values = LegacyEntityValueFactory.CreateActivity(activity, false, Groups, new()).Values;
        Assert.Equal(("From text", "group-entity", true), (values["name"], values["groupId"], values["isActive"]));
        Assert.Equal(new ActivityTimeInterval(start, start.AddHours(1)), values["timeInterval"]);
        Assert.Equal("Shown", LegacyEntityValueFactory.CreateActivity(activity, true, Groups, new()).Values["name"]);

        activity.EndTime = start.AddHours(-1);
        // An end before the start makes the activity unusable, so null is returned.
        Assert.Null(LegacyEntityValueFactory.CreateActivity(activity, true, Groups, new()));
    }
}
