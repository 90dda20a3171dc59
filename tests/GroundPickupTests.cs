/*
 * Tests that inboxes collect loose items from the ground. Items are dropped at set distances with
 * Host.Drop, two seconds of game time pass, and the tests check whether each drop still exists and
 * what the inbox holds. A taken drop is destroyed, and a destroyed Unity object converts to false,
 * so drops are asserted as bools.
 */
using UnityEngine;
using Xunit;
using P = RenlaBex.RoboticInbox.RoboticInboxPlugin;

namespace RenlaBex.RoboticInbox.Tests;

public class GroundPickupTests
{
    [Fact]
    public void Loose_items_in_reach_go_into_the_nearest_inbox()
    {
        var player = Host.NewSession();
        var inbox = player.Inbox(0f);
        var other = player.Inbox(12f);
        var meat = Host.Drop("RawMeat", 3, 5f);
        var beyond = Host.Drop("WolfPelt", 2, -25f);
        Engine.Frame(2f);
        // The meat at 5 m goes to the inbox at 0 m, the nearer of the two. The pelt 25 m away is
        // beyond the default 20 m reach.
        Assert.False(meat);
        Assert.Equal((3, 0), (inbox.Count("RawMeat"), other.Count("RawMeat")));
        Assert.True(beyond);

        P.PickupEnabled.Value = false;
        var later = Host.Drop("RawMeat", 1, 1f);
        Engine.Frame(2f);
        Assert.True(later);
    }

    [Fact]
    public void A_player_dropped_item_is_marked_and_left_on_the_ground()
    {
        var player = Host.NewSession();
        var inbox = player.Inbox(0f);
        var pelt = Host.Drop("WolfPelt", 1, 1f);
        // OnPlayerDrop stores a flag under PlayerDroppedHash in the item's ZDO, and pickup then
        // leaves that item alone.
        pelt.OnPlayerDrop();
        Assert.True(pelt.Zdo().GetBool(GroundPickup.PlayerDroppedHash));
        Engine.Frame(2f);
        Assert.True(pelt);
        Assert.Equal(0, inbox.Count("WolfPelt"));
    }

    [Fact]
    public void Fish_quest_items_pieces_items_in_tar_without_icons_or_auto_pickup_stay()
    {
        var player = Host.NewSession();
        var inbox = player.Inbox(0f);
        var drops = new ItemDrop[6];
        for (var i = 0; i < drops.Length; i++) drops[i] = Host.Drop("LeatherScraps", 1, 2f);
        drops[0].gameObject.AddComponent<Fish>();
        drops[1].m_itemData.m_shared.m_questItem = true;
        drops[2].MakePiece();
        drops[3].m_inTar = true;
        drops[4].m_itemData.m_shared.m_icons = new Sprite[0];
        drops[5].m_autoPickup = false;
        // An unchanged drop is added, so the single scraps in the inbox show that pickup ran and
        // skipped only the six changed drops.
        Host.Drop("LeatherScraps", 1, 2f);
        Engine.Frame(2f);
        Assert.All(drops, d => Assert.True(d));
        Assert.Equal(1, inbox.Count("LeatherScraps"));
    }

    [Fact]
    public void Lists_match_prefab_shown_or_token_names_and_never_wins_over_only()
    {
        var player = Host.NewSession(() =>
        {
            // Allow entries may be a prefab name, a shown name or a token, and the empty entry is
            // skipped. The lower-case deny entry still blocks WolfPelt, and Wood stays because it
            // is not allowed.
            P.PickupAllowList.Value = "RawMeat, Leather scraps,,$item_wolfpelt";
            P.PickupDenyList.Value = "wolfpelt";
        });
        player.Inbox(0f);
        var meat = Host.Drop("RawMeat", 1, 1f);
        var scraps = Host.Drop("LeatherScraps", 1, 1f);
        var pelt = Host.Drop("WolfPelt", 1, 1f);
        var wood = Host.Drop("Wood", 1, 1f);
        Engine.Frame(2f);
        Assert.Equal((false, false, true, true), ((bool)meat, (bool)scraps, (bool)pelt, (bool)wood));
    }

    [Fact]
    public void A_nearly_full_inbox_takes_part_of_a_stack()
    {
        var player = Host.NewSession(() => { P.InboxWidth.Value = 1; P.InboxHeight.Value = 1; });
        var inbox = player.Inbox(0f, ("RawMeat", 18));
        // A 1x1 inbox holding 18 meat takes only 2 more (20 total), leaving 3 on the ground. The
        // pelt has no free slot.
        var meat = Host.Drop("RawMeat", 5, 1f);
        var pelt = Host.Drop("WolfPelt", 1, 1f);
        Engine.Frame(2f);
        Assert.Equal((20, 3), (inbox.Count("RawMeat"), meat.m_itemData.m_stack));
        Assert.True(pelt);
    }

    [Fact]
    public void Another_peers_item_is_asked_for_before_it_is_taken()
    {
        var player = Host.NewSession();
        var inbox = player.Inbox(0f);
        var meat = Host.Drop("RawMeat", 2, 1f);
        meat.Zdo().SetOwner(777);
        // The first pass takes ownership of the other peer's item instead of the item itself. The
        // next pass, now owning it locally, moves it into the inbox.
        Engine.Frame(2f);
        Assert.True(meat);
        Assert.True(meat.Zdo().IsOwner());
        Engine.Frame(2f);
        Assert.Equal(2, inbox.Count("RawMeat"));
    }
}
