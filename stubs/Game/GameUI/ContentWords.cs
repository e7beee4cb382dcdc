// Stand-in for the game's English texts of its content: the names of its items, creatures, pieces, ships and Hildir's lines.

/// <summary>
/// One table, token (without '$') = English, entries split by '|' or a line end. Names keep the
/// words of their tokens ("$piece_irongrate" is "Iron Grate"), so naming a thing finds the same things.
/// </summary>
public static class ContentWords
{
    private const string Table = @"
inventory_damage=Damage|inventory_blunt=Blunt|inventory_slash=Slash|inventory_pierce=Pierce|inventory_chop=Chop
inventory_pickaxe=Pickaxe|inventory_fire=Fire|inventory_frost=Frost|inventory_lightning=Lightning|inventory_poison=Poison|inventory_spirit=Spirit
item_coins=Coins|item_amber=Amber|item_amberpearl=Amber Pearl|item_ruby=Ruby|item_silvernecklace=Silver Necklace
item_wood=Wood|item_roundlog=Round Log|item_finewood=Fine Wood|item_stone=Stone|item_resin=Resin|item_coal=Coal
item_bonefragments=Bone Fragments|item_greydwarfeye=Greydwarf Eye|item_guck=Guck|item_entrails=Entrails|item_feathers=Feathers
item_flint=Flint|item_leatherscraps=Leather Scraps|item_deerhide=Deer Hide|item_copper=Copper|item_tin=Tin|item_bronze=Bronze
item_trollhide=Troll Hide|item_iron=Iron|item_elderbark=Elder Bark|item_chain=Chain|item_silver=Silver|item_wolfpelt=Wolf Pelt
item_wolffang=Wolf Fang|item_obsidian=Obsidian|item_blackmetal=Black Metal|item_linenthread=Linen Thread|item_loxpelt=Lox Pelt
item_needle=Needle|item_blackmarble=Black Marble|item_eitr=Eitr|item_carapace=Carapace|item_scalehide=Scale Hide
item_yggdrasilwood=Yggdrasil Wood|item_flametalnew=Flametal|item_askhide=Ask Hide|item_charredbone=Charred Bone
item_grausten=Grausten|item_morgensinew=Morgen Sinew|item_bloodgold=Bloodgold|item_flametal=Flametal Ore
item_dragontear=Dragon Tear|item_mandible=Mandible|item_fishingrod=Fishing Rod|item_cryptkey=Crypt Key|item_unarmed=Unarmed
item_fishingbait=Fishing Bait|item_fishingbaitforest=Forest Fishing Bait|item_fishingbaitswamp=Swamp Fishing Bait
item_fishingbaitcave=Cave Fishing Bait|item_fishingbaitplains=Plains Fishing Bait|item_fishingbaitocean=Ocean Fishing Bait
item_fishingbaitmistlands=Mistlands Fishing Bait|item_fishingbaitashlands=Ashlands Fishing Bait|item_fishingbaitdeepnorth=Deep North Fishing Bait
item_chest_hildir1=Hildir's First Chest|item_chest_hildir2=Hildir's Second Chest|item_chest_hildir3=Hildir's Third Chest
item_sword_flint=Flint Sword|item_sword_bronze=Bronze Sword|item_sword_iron=Iron Sword|item_sword_silver=Silver Sword
item_sword_blackmetal=Blackmetal Sword|item_sword_mistwalker=Mistwalker Sword|item_sword_flametal=Flametal Sword|item_sword_bloodgold=Bloodgold Sword
item_axe_flint=Flint Axe|item_axe_bronze=Bronze Axe|item_axe_iron=Iron Axe|item_axe_silver=Silver Axe
item_axe_blackmetal=Blackmetal Axe|item_axe_mistwalker=Mistwalker Axe|item_axe_flametal=Flametal Axe|item_axe_bloodgold=Bloodgold Axe
item_sledge_flint=Flint Sledge|item_sledge_bronze=Bronze Sledge|item_sledge_iron=Iron Sledge|item_sledge_silver=Silver Sledge
item_sledge_blackmetal=Blackmetal Sledge|item_sledge_mistwalker=Mistwalker Sledge|item_sledge_flametal=Flametal Sledge|item_sledge_bloodgold=Bloodgold Sledge
item_bow_flint=Flint Bow|item_bow_bronze=Bronze Bow|item_bow_iron=Iron Bow|item_bow_silver=Silver Bow
item_bow_blackmetal=Blackmetal Bow|item_bow_mistwalker=Mistwalker Bow|item_bow_flametal=Flametal Bow|item_bow_bloodgold=Bloodgold Bow
item_shield_flint=Flint Shield|item_shield_bronze=Bronze Shield|item_shield_iron=Iron Shield|item_shield_silver=Silver Shield
item_shield_blackmetal=Blackmetal Shield|item_shield_mistwalker=Mistwalker Shield|item_shield_flametal=Flametal Shield|item_shield_bloodgold=Bloodgold Shield
item_staff_mistwalker=Mistwalker Staff|item_staff_flametal=Flametal Staff|item_staff_bloodgold=Bloodgold Staff
item_helmet_leather=Leather Helmet|item_helmet_bronze=Bronze Helmet|item_helmet_iron=Iron Helmet|item_helmet_wolf=Wolf Helmet
item_helmet_padded=Padded Helmet|item_helmet_carapace=Carapace Helmet|item_helmet_flametal=Flametal Helmet|item_helmet_bloodgold=Bloodgold Helmet
item_chest_leather=Leather Chest|item_chest_bronze=Bronze Chest|item_chest_iron=Iron Chest|item_chest_wolf=Wolf Chest
item_chest_padded=Padded Chest|item_chest_carapace=Carapace Chest|item_chest_flametal=Flametal Chest|item_chest_bloodgold=Bloodgold Chest
item_legs_leather=Leather Legs|item_legs_bronze=Bronze Legs|item_legs_iron=Iron Legs|item_legs_wolf=Wolf Legs
item_legs_padded=Padded Legs|item_legs_carapace=Carapace Legs|item_legs_flametal=Flametal Legs|item_legs_bloodgold=Bloodgold Legs
item_cape_deerhide=Deer Hide Cape|item_cape_trollhide=Troll Hide Cape|item_cape_elderbark=Elder Bark Cape|item_cape_wolfpelt=Wolf Pelt Cape
item_cape_linenthread=Linen Thread Cape|item_cape_scalehide=Scale Hide Cape|item_cape_askhide=Ask Hide Cape|item_cape_bloodgold=Bloodgold Cape
item_idol_battle_wood=Wood Battle Idol|item_idol_battle_bronze=Bronze Battle Idol|item_idol_battle_iron=Iron Battle Idol
item_idol_battle_silver=Silver Battle Idol|item_idol_battle_blackmetal=Blackmetal Battle Idol|item_idol_battle_blackmarble=Black Marble Battle Idol
item_idol_battle_flametal=Flametal Battle Idol|item_idol_battle_bloodgold=Bloodgold Battle Idol
item_idol_protection_wood=Wood Protection Idol|item_idol_protection_bronze=Bronze Protection Idol|item_idol_protection_iron=Iron Protection Idol
item_idol_protection_silver=Silver Protection Idol|item_idol_protection_blackmetal=Blackmetal Protection Idol
item_idol_protection_blackmarble=Black Marble Protection Idol|item_idol_protection_flametal=Flametal Protection Idol
item_idol_protection_bloodgold=Bloodgold Protection Idol
enemy_greyling=Greyling|enemy_boar=Boar|enemy_neck=Neck|enemy_greydwarf=Greydwarf|enemy_deer=Deer|enemy_eikthyr=Eikthyr
enemy_greydwarfelite=Greydwarf Elite|enemy_greydwarfshaman=Greydwarf Shaman|enemy_troll=Troll|enemy_skeleton=Skeleton
enemy_skeletonpoison=Poison Skeleton|enemy_ghost=Ghost|enemy_gdking=GD King|enemy_draugr=Draugr|enemy_draugrelite=Draugr Elite
enemy_wraith=Wraith|enemy_abomination=Abomination|enemy_blob=Blob|enemy_blobelite=Blob Elite|enemy_leech=Leech|enemy_bonemass=Bonemass
enemy_wolf=Wolf|enemy_fenring=Fenring|enemy_stonegolem=Stone Golem|enemy_ulv=Ulv|enemy_fenringcultist=Fenring Cultist|enemy_bat=Bat
enemy_hatchling=Hatchling|enemy_dragon=Dragon|enemy_goblin=Goblin|enemy_goblinbrute=Goblin Brute|enemy_goblinshaman=Goblin Shaman
enemy_lox=Lox|enemy_deathsquito=Deathsquito|enemy_goblinking=Goblin King|enemy_seeker=Seeker|enemy_seekerbrute=Seeker Brute
enemy_tick=Tick|enemy_dverger=Dverger|enemy_seekerqueen=Seeker Queen|enemy_charredmelee=Charred Melee|enemy_charredarcher=Charred Archer
enemy_charredmage=Charred Mage|enemy_morgen=Morgen|enemy_asksvin=Asksvin|enemy_fader=Fader|enemy_serpent=Serpent|enemy_bonemawserpent=Bonemaw Serpent|enemy_attack=Attack
piece_chestwood=Wood Chest|piece_chesttreasure=Treasure Chest|piece_tombstone=Tombstone|piece_fire=Fire|piece_firepit=Fire Pit
piece_cartographytable=Cartography Table|piece_hildir_maptable=Hildir's Map Table|piece_darkwoodgate=Darkwood Gate
piece_woodgate=Wood Gate|piece_irongrate=Iron Grate|piece_stonewall4x2=Stone Wall 4x2|piece_stonewall2x1=Stone Wall 2x1
piece_woodwall=Wood Wall|ship_karve=Karve|msg_stored=Stored|location_crypt=Crypt|npc_hildir=Hildir
npc_hildir_randombuy=A fine choice, friend.|npc_hildir_randomsell=A fine trade!|npc_alreadyrecieved=You already gave me that.
npc_hildir_chest1=My lost chest! Thank you, I have new wares for you.|npc_hildir_chest2=My second chest! More wares are yours to buy.
npc_hildir_chest3=My last chest! Now all my wares are yours to buy.
";

    /// <summary>Puts every word of the table into the game's localization; each creature's trophy is named after it
    /// ("$item_trophy_greyling" is "Greyling Trophy").</summary>
    public static void AddTo(Localization localization)
    {
        // Only English is added, whatever language the localization is set to, unlike the game,
        // which has its words for each language it offers.
        foreach (string entry in Table.Split('|', '\n'))
        {
            int at = entry.IndexOf('=');
            if (at <= 0) continue;
            string key = entry.Substring(0, at).Trim(), word = entry.Substring(at + 1).Trim();
            localization.AddWord(key, word);
            if (key.StartsWith("enemy_") && key != "enemy_attack") localization.AddWord("item_trophy_" + key.Substring(6), word + " Trophy");
        }
    }
}
