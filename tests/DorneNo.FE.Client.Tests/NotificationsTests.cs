/*
 * Exercises the Notifications tab. One test seeds a template, selects it, edits its subject and
 * saves that card; the other edits the sender address card. Both check the page's saved message
 * and then read storage directly, because the message alone does not show what was written. The
 * Configuration collection keeps these tests from running in parallel with the other classes in
 * that collection.
 */
using Bunit;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.ConfigTabs;
using Microsoft.FluentUI.AspNetCore.Components;

namespace DorneNo.FE.Client.Tests;

/// <summary>a notification template edited and saved; the settings cards saved with the configuration.</summary>
[Collection("Configuration")]
public class NotificationsTests : ClientTestContext
{
    [Fact]
    public async Task Admin_edits_a_template_saves_it_and_keeps_it_selected()
    {
        var template = new NotificationTemplateEntity("T" + JobData.NewId()) { DisplayName = "Template " + JobData.NewId(), Subject = "Old subject" };
        Assert.True(await Storage.SaveNotificationTemplateAsync(template));
        var (page, notifications) = await this.OpenAsync<NotificationsTab>("notifications");
        notifications.WaitForState(() => notifications.HasComponent<FluentSelect<NotificationTemplateEntity>>(), Wait);
        var select = notifications.FindComponent<FluentSelect<NotificationTemplateEntity>>();
        // Raising SelectedOptionChanged inside the renderer's dispatcher selects the seeded
        // template without clicking through the select's markup.
        await notifications.InvokeAsync(() => select.Instance.SelectedOptionChanged.InvokeAsync(select.Instance.Items!.Single(t => t.RowKey == template.RowKey)));

        // The %appName% token is part of the expected stored subject, so the save must store it
        // verbatim and not expand it.
        var subject = "New subject %appName% " + JobData.NewId();
        await notifications.FindAll("fluent-text-field").Single(f => f.GetAttribute("placeholder") == "Subject").ChangeAsync(new() { Value = subject });
        notifications.SaveCard("Notification templates");

        page.WaitForAssertion(() => Assert.Contains("Notification template changes saved!", page.Markup), Wait);
        Assert.Equal(subject, (await Storage.GetNotificationTemplatesAsync()).Single(t => t.RowKey == template.RowKey).Subject);
        // The select must still point at the same row key after the save, so saving may not drop
        // the selection.
        Assert.Equal(template.RowKey, notifications.FindComponent<FluentSelect<NotificationTemplateEntity>>().Instance.SelectedOption?.RowKey);
        Assert.Contains(subject, notifications.Markup);
    }

    [Fact]
    public async Task Sender_address_edited_on_its_card_is_saved_with_the_configuration()
    {
        var (page, notifications) = await this.OpenAsync<NotificationsTab>("notifications");
        // Waiting for exactly one sender field shows that the configuration has loaded and that
        // the selector below matches a single element.
        notifications.WaitForState(() => notifications.FindAll("fluent-text-field[placeholder='sender@mail.example']").Count == 1, Wait);
        var sender = "dorneno-" + JobData.NewId().ToLowerInvariant() + "@fjordvik.example";

        await notifications.Find("fluent-text-field[placeholder='sender@mail.example']").ChangeAsync(new() { Value = sender });
        notifications.SaveCard("Sender email address");

        page.WaitForAssertion(() => Assert.Contains("Config changes saved!", page.Markup), Wait);
        Assert.Equal(sender, (await Storage.GetConfigurationAsync(User!.TenantId)).SenderAddress);
    }
}
