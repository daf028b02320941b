/*
 * Defines a phone-only contact that texts players, shows reply buttons and turns replies into Heat
 * actions. Notify shows a message and applies its effect locally when it is addressed to this
 * player or to everyone. It then hands the message to Sync for other players, and Deliver does the
 * same work for messages a client receives. Each time it runs, Pin forces the contact's
 * conversation to be unhidable, uncategorised, known and shown with a question-mark icon. If any
 * of these had to be changed, Pin rebuilds the phone UI so the change appears.
 */
using S1API.Entities;
using S1API.Messaging;
using Il2CppScheduleOne.Messaging;
using System;
using System.Linq;
using Response = S1API.Messaging.Response;

namespace BrineRo;

/// <summary>Vance only shows up over the phone; he has no body.</summary>
public sealed class Vance : NPC
{
    protected override void ConfigurePrefab(NPCPrefabBuilder builder) =>
        builder.WithIdentity("brinero_vance", "Ray", "Vance");

    protected override void OnCreated()
    {
        base.OnCreated();
        Pin();
    }

    /// <summary>
    /// Responses that are loaded back get their OnTriggered rebuilt from their label, the same way
    /// Reply builds new ones.
    /// </summary>
    protected override void OnResponseLoaded(Response response) => response.OnTriggered = Handler(response.Label);

    internal static void Notify(string text, string target = "", string effect = "", params string[] replies)
    {
        var local = Sync.LocalCode;
        // An empty target means everyone, including the local player.
        if (target.Length == 0 || target == local)
        {
            if (text.Length > 0) Send(text, replies.Select(Reply).ToArray());
            if (effect.Length > 0) Heat.ApplyEffect(effect);
        }
        // This covers broadcasts and other players' messages; on a client Queue does nothing, so
        // only the host forwards them.
        if (target != local) Sync.Queue(target, text, effect, replies);
    }

    internal static void Deliver(SyncMessage message)
    {
        if (message.Text.Length > 0) Send(message.Text, message.Replies.Select(Reply).ToArray());
        if (message.Effect.Length > 0) Heat.ApplyEffect(message.Effect);
    }

    internal static void Send(string text, params Response[] responses)
    {
        // If the contact does not exist yet, the text is dropped.
        if (Get<Vance>() is not Vance vance) return;
        vance.SendTextMessage(text, responses.Length > 0 ? responses : null, 1f, true);
        vance.Pin();
    }

    internal static void Refresh()
    {
        if (Get<Vance>() is Vance vance) vance.Pin();
    }

    internal static Response Reply(string label) => new() { Label = label, Text = Strings.ReplyText(label), OnTriggered = Handler(label) };

    /// <summary>Keeps Vance's conversation unhidable, uncategorised, known and showing the question mark icon.</summary>
    private void Pin()
    {
        ConversationCanBeHidden = false;
        // Stops unless the game NPC on this object has an MSGConversation to adjust.
        if (gameObject == null || gameObject.GetComponent<Il2CppScheduleOne.NPCs.NPC>()?.MSGConversation is not MSGConversation conversation) return;

        var question = QuestionMark();
        var sender = conversation._sender;
        // Writes only when a setting differs, so Rebuild runs on a real change rather than on
        // every Pin. The icon is checked only when the sprite was found.
        if (sender._canConversationBeHidden || sender._displayRelationshipInfo || conversation.Categories.Count > 0 ||
            !conversation.IsSenderKnown || (question != null && sender._icon != question))
        {
            sender._canConversationBeHidden = false;
            sender._displayRelationshipInfo = false;
            if (question != null) sender._icon = question;
            conversation._sender = sender;
            conversation.SetCategories(new Il2CppSystem.Collections.Generic.List<EConversationCategory>());
            conversation.SetIsKnown(true);
            if (conversation.uiCreated) Rebuild(conversation);
        }
        // Runs on every Pin, so the conversation entry is visible only while Heat.Active is true.
        if (conversation.uiCreated) conversation.SetEntryVisibility(Heat.Active);
    }

    /// <summary>Throws away the conversation's phone UI and builds it again, so changed contact info shows.</summary>
    private static void Rebuild(MSGConversation conversation)
    {
        // The old objects are destroyed and uiCreated is cleared so that EnsureUIExists builds a
        // fresh UI instead of returning early.
        UnityEngine.Object.Destroy(conversation.entry.gameObject);
        UnityEngine.Object.Destroy(conversation.container.gameObject);
        conversation._bubbles.Clear();
        conversation.uiCreated = false;
        conversation.EnsureUIExists();

        // The stored history and any pending replies are drawn again on the new UI, with the
        // replies shown at zero delay.
        foreach (var message in conversation._messageHistory) conversation.RenderMessage(message);
        if (conversation.currentResponses.Count > 0)
        {
            var responses = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Messaging.Response>();
            foreach (var response in conversation.currentResponses) responses.Add(response);
            conversation.ShowResponses(responses, 0f, false);
        }
        conversation.RefreshPreviewText();
        Core.Debug("Rebuilt Vance's conversation UI.");
    }

    private static UnityEngine.Sprite _questionMark;
    private static UnityEngine.Sprite QuestionMark()
    {
        // Looks up the sprite by name among all loaded sprites. A miss leaves the cache null, so
        // the search repeats on the next call.
        if (_questionMark == null)
            _questionMark = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Sprite>().FirstOrDefault(sprite => sprite.name == "QuestionMark");
        return _questionMark;
    }

    private static Action Handler(string label)
    {
        // Each branch returns the reply text. A prefixed label carries an argument: "payoff:AB"
        // calls Heat.PayOff("AB"), and an unknown label yields Strings.Ignored.
        Func<string> action = label switch
        {
            "bribe" => Heat.MakeItGoAway,
            "favour" => Heat.DoFavour,
            "decline" => Heat.DeclineFavour,
            _ when label.StartsWith("payoff:") => () => Heat.PayOff(label["payoff:".Length..]),
            _ when label.StartsWith("bail:") => () => Heat.Bail(label["bail:".Length..]),
            _ => () => Strings.Ignored
        };
        return () =>
        {
            var reply = action();
            // A Strings.RequestSent result sends nothing; every other result is texted back.
            if (reply != Strings.RequestSent) Send(reply);
        };
    }

    public override bool IsPhysical => false;
}
