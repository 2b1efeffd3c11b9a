/*
 * Builds the in-game messages that escorts and the pimp character send: supply reminders,
 * escalation and leave notices, re-hire offers, cash and stash notices, post-date reports, gossip,
 * blackmail lore, punch reactions and upgrade announcements. Every public method maps an escort
 * tier, plus sometimes a stage, an amount or a name, to a string, and none of them keeps state
 * apart from the shared random generator. Methods that offer several variants pass them to Pick,
 * which chooses one at random, so two calls with the same arguments can return different text. A
 * tier value outside the four named cases falls to a default branch that returns a neutral line,
 * and some of those lines include the location name or stage.
 */
using System;
using bigpimpin.Brothel;
using bigpimpin.NPC;

namespace bigpimpin.Helper
{
    /// <summary>
    /// Canned escort dialogue for supply reminders & stash/bank notifications.
    /// Each hooker tier speaks in her own cadence; one random line plays out of several variants.
    /// These are in-game text dispatches only.
    /// </summary>
    internal static class EscortReminderTexts
    {
        /// <summary>
        /// One generator shared by every Pick call for the lifetime of the type, so successive
        /// picks come from a single random sequence.
        /// </summary>
        private static readonly Random _rng = new Random();

        /// <summary>
        /// Returns one of the given variants, each with equal chance; the params array lets callers
        /// list two or three literals inline.
        /// </summary>
        private static string Pick(params string[] variants)
        {
            // Handles a null array or a call with no arguments by returning an empty string
            // instead of throwing on the index below.
            if (variants == null || variants.Length == 0) return string.Empty;
            // The upper bound of Next is exclusive, so with two variants the index is 0 or 1 and
            // never runs past the end of the array.
            return variants[_rng.Next(0, variants.Length)];
        }

        /// <summary>Low-supply line spoken by the hooker.</summary>
        public static string Low(EscortTier tier, string locationName)
        {
            // Only the four named tiers get in-character lines; any other value reaches the
            // default branch, the only branch here that uses locationName.
            switch (tier)
            {
                case EscortTier.Street:
                    // Each tier offers two variants, so a repeated reminder for the same tier does
                    // not always read the same.
                    return Pick(
                        "Hey daddy, I’m bout to go on a date but I ain’t got no product. Hook me up with some low grade coke real quick.",
                        "Daddy I need that work. These tricks ain’t paying if I ain’t got nothing for them.");
                case EscortTier.Madam:
                    return Pick(
                        "Hey daddy, I have a few dates lined up tonight. Can you send over some mid-quality coke?",
                        "I’m ready to work but I need my supply first. Mid-grade please.");
                case EscortTier.Executive:
                    return Pick(
                        "Good evening, I have several high-end clients scheduled. Could you please provide me with some havenly quality coke?",
                        "I’m preparing for tonight’s dates. I’ll need my usual Heavenly delivered.");
                case EscortTier.Presidential:
                    return Pick(
                        "Darling, I have important clients waiting. Please send over the best Heavenly mix you have.",
                        "I’ll be entertaining very powerful people tonight. Make sure I have premium heavenly-quality mixed coke.");
                default:
                    // Fallback for an unrecognised tier, for example "Your hooker at Docks is
                    // running low on coke." when locationName is "Docks".
                    return "Your hooker at " + locationName + " is running low on coke.";
            }
        }

        /// <summary>
        /// Per-night escalation line for a dry supply.
        /// <paramref name="stage"/> 1 = first escalation, 2 = second; any other value gives the leaving line.
        /// </summary>
        public static string EscalationNight(EscortTier tier, int stage, string locationName)
        {
            // Chooses the tier first, then the stage inside it; within every tier, stage 1 and
            // stage 2 are the only values with their own lines.
            switch (tier)
            {
                case EscortTier.Street:
                    // Stage values other than 1 or 2, such as 0, 3 or a negative number, all fall
                    // to the default case below and give the leaving line.
                    switch (stage)
                    {
                        case 1: return "Daddy I couldn’t make shit last night cause I had nothing. Can you get me some base quality coke please?";
                        case 2: return "This shit ain’t funny no more. I need that coke or I can’t work.";
                        // The default stage is the leaving message, so a caller that passes 3
                        // after two escalations gets the departure text without any extra check.
                        default: return "Fuck this broke ass shit. I’m done. I’m going back to Big Pimp.";
                    }
                case EscortTier.Madam:
                    switch (stage)
                    {
                        case 1: return "Daddy I had to turn down clients last night because I had no product. Please send some standard quality coke.";
                        case 2: return "I can’t keep doing this. I need that standard quality coke ASAP.";
                        default: return "This is ridiculous. I’m not risking my reputation for free. I’m going back to Big Pimp.";
                    }
                case EscortTier.Executive:
                    switch (stage)
                    {
                        case 1: return "I had to cancel multiple appointments last night due to lack of product. Please send premium quality coke so this doesn’t happen again.";
                        case 2: return "This is becoming unacceptable. My clients are very particular. I need premium quality product immediately.";
                        default: return "I’ve tolerated this long enough. I refuse to damage my reputation any further. I’m going back to Big Pimp.";
                    }
                case EscortTier.Presidential:
                    switch (stage)
                    {
                        case 1: return "I had to disappoint some very influential clients last night. This is unacceptable. Send me heavenly quality mixed coke immediately.";
                        case 2: return "You’re risking my entire reputation. I expect heavenly quality mixed coke.";
                        default: return "I’ve had enough of this amateur nonsense. I don’t work with low grade pimps. I’m going back to Big Pimp.";
                    }
                default:
                    // An unknown tier gets a generic line with the stage written out, for example
                    // "(night 2)"; this branch never switches on the stage.
                    return "Your hooker at " + locationName + " hasn't been resupplied (night " + stage + ").";
            }
        }

        /// <summary>Pimp message after a hooker left permanently.</summary>
        public static string PermanentLeavePimpAck(EscortTier tier, string locationName)
        {
            // The tier's display name comes from the helper, so this message always uses the same
            // wording for the tier as the rest of the helper's callers.
            string name = EscortTierHelper.GetDisplayName(tier);
            // This acknowledgement is fixed text with no random variant; only the tier name and
            // location change between calls.
            return "Yo, your " + name + " just walked back to my spot from " + locationName +
                   ". Three nights dry, she's done. Wanna re-hire? Same full price as the first time.";
        }

        /// <summary>Farewell line the escort speaks herself when leaving permanently.</summary>
        public static string PermanentLeaveEscortGoodbye(EscortTier tier)
        {
            // Unlike the pimp's acknowledgement above, the escort's own goodbye has two random
            // variants per tier and never uses the location.
            switch (tier)
            {
                case EscortTier.Street:
                    return Pick(
                        "Three nights, no product, daddy. I can't work like this — I'm going back to Big Pimp.",
                        "I'm out. No coke, no dates, no money. Find me at Big Pimp's spot if you get your act together.");
                case EscortTier.Madam:
                    return Pick(
                        "Darling, three dry nights is two too many. I'm returning to Big Pimp until you can keep me supplied.",
                        "A lady needs her product to work. I'm back with Big Pimp — talk to him if you want me again.");
                case EscortTier.Executive:
                    return Pick(
                        "This arrangement isn't working — no inventory for three nights. I've gone back to Big Pimp.",
                        "Consider my contract suspended. No supply, no service. Big Pimp has my number.");
                case EscortTier.Presidential:
                    return Pick(
                        "I expected better logistics. Three nights without premium product — I've returned to Big Pimp's care.",
                        "My standards weren't met. I'm with Big Pimp again; he'll negotiate my return if you're serious.");
                default:
                    // Fallback goodbye for an unrecognised tier; it is a single fixed line with no
                    // variants.
                    return "No product for three nights — I'm going back to Big Pimp.";
            }
        }

        /// <summary>Re-hire offer with the price.</summary>
        public static string ReHireOffer(EscortTier tier, int price)
        {
            // The display name is resolved once before the switch, so every branch, the default
            // included, embeds the same name.
            string name = EscortTierHelper.GetDisplayName(tier);
            switch (tier)
            {
                case EscortTier.Street:
                    // The "N0" format groups thousands and drops decimals using the current
                    // culture, for example 12500 becomes "12,500" in an English culture.
                    return "That " + name + " hoe's back at my spot, rested up and ready to grind again. $" + price.ToString("N0") + " to put her back on the corner. Want her?";
                case EscortTier.Madam:
                    return "Your " + name + " cooled off and she's willing to come back. $" + price.ToString("N0") + " to re-hire — same as before. You want her on the roster again?";
                case EscortTier.Executive:
                    return "The " + name + " hoe's done sulking, says she'll work for you again. $" + price.ToString("N0") + " to bring her back. Deal?";
                case EscortTier.Presidential:
                    return "Even the " + name + " came crawlin' back — that's how you know your name carries weight. $" + price.ToString("N0") + " to lock her back in. You in?";
                default:
                    return "Your " + name + " is back and ready to work again. $" + price.ToString("N0") + " to re-hire. You want her?";
            }
        }

        /// <summary>
        /// One-time "recruitment" line: she is ready to work and names the product she needs.
        /// </summary>
        public static string RecruitmentIntro(EscortTier tier)
        {
            // Each tier's line differs only in the product quality it asks for; the default line
            // asks for unspecified product.
            switch (tier)
            {
                case EscortTier.Street:
                    return "Hey daddy, I’m ready to work. Send me out whenever. Just make sure I got base quality coke for the dates.";
                case EscortTier.Madam:
                    return "Hey daddy, I’m ready to work. Send me out whenever. Just make sure I got standard quality coke for the dates.";
                case EscortTier.Executive:
                    return "Hey daddy, I’m ready to work. Send me out whenever. Just make sure I got premium quality coke for the dates.";
                case EscortTier.Presidential:
                    return "Hey daddy, I’m ready to work. Send me out whenever. Just make sure I got heavenly quality mixed coke for the dates.";
                default:
                    return "Hey daddy, I’m ready to work. Send me out whenever. Just make sure I got product for the dates.";
            }
        }

        /// <summary>Cash-collect text when she's holding money for pickup.</summary>
        public static string CashCollect(EscortTier tier, int pending)
        {
            // Each tier frames the same pending amount in its own voice; the amount is formatted
            // with thousands separators as in the re-hire offer.
            switch (tier)
            {
                case EscortTier.Street:
                    // With pending at 4200 this produces "($4,200)" in an English culture; a zero
                    // or negative amount is printed as given, since no range check is made here.
                    return "Daddy, the cash pile here is gettin' fat ($" + pending.ToString("N0") + "). Swing by and grab it before someone else gets ideas.";
                case EscortTier.Madam:
                    return "Sugar, I'm sittin' on $" + pending.ToString("N0") + " of your money. Come collect it like a gentleman, would you?";
                case EscortTier.Executive:
                    return "Notice: $" + pending.ToString("N0") + " in collected revenue is ready for pickup at my location. Please arrange retrieval at your convenience.";
                case EscortTier.Presidential:
                    return "Darling, your earnings here have reached $" + pending.ToString("N0") + ". Do drop by — I find cash unbecoming in such quantities.";
                default:
                    return "Your hooker has $" + pending.ToString("N0") + " in cash ready for pickup.";
            }
        }

        /// <summary>Notification when her stash was full and the cash went to the dead drop.</summary>
        public static string StashFullDeadDrop(EscortTier tier, int amount)
        {
            // Reports an amount that did not fit in the stash; the text for every tier states it
            // went to the dead drop, and this method only builds that message.
            switch (tier)
            {
                case EscortTier.Street:
                    return "Daddy, my stash is packed full — couldn't fit the $" + amount.ToString("N0") + ". Pimp stashed it in the dead drop for ya.";
                case EscortTier.Madam:
                    return "Sugar, no room left in my stash for that $" + amount.ToString("N0") + ". Big Pimp tucked it away in the dead drop instead.";
                case EscortTier.Executive:
                    return "Notice: my stash is at capacity, so the $" + amount.ToString("N0") + " could not be stored. The Pimp has secured it in the dead drop.";
                case EscortTier.Presidential:
                    return "Darling, my stash is quite full — there was no space for the $" + amount.ToString("N0") + ". The Pimp has placed it safely in the dead drop.";
                default:
                    return "Stash full — the $" + amount.ToString("N0") + " was placed in the dead drop instead.";
            }
        }

        /// <summary>Status message after a date — each tier reports back in her own voice.</summary>
        public static string EscortStatus(EscortTier tier, int lastTake, int dayTotal, bool cokeLow)
        {
            // The suffix starts with a space so it can be appended straight after the closing
            // period of any tier's sentence; when cokeLow is false it adds nothing.
            string lowSuffix = cokeLow ? " Btw, I'm running low on product." : string.Empty;
            // Every branch reports the take of the last date and the running day total in the same
            // order.
            switch (tier)
            {
                case EscortTier.Street:
                    return "Daddy, just turned a trick — $" + lastTake.ToString("N0") + " in my pocket. That's $" + dayTotal.ToString("N0") + " today." + lowSuffix;
                case EscortTier.Madam:
                    return "Sugar, another date closed. $" + lastTake.ToString("N0") + " earned, $" + dayTotal.ToString("N0") + " on the day." + lowSuffix;
                case EscortTier.Executive:
                    return "Just wrapped a client. $" + lastTake.ToString("N0") + " collected, $" + dayTotal.ToString("N0") + " for the day." + lowSuffix;
                case EscortTier.Presidential:
                    return "Darling, I've just finished entertaining. $" + lastTake.ToString("N0") + " secured, $" + dayTotal.ToString("N0") + " today." + lowSuffix;
                default:
                    return "Took $" + lastTake.ToString("N0") + ". Daily $" + dayTotal.ToString("N0") + "." + lowSuffix;
            }
        }

        /// <summary>
        /// Gossip line about a client. Tone follows the hooker's tier.
        /// </summary>
        public static string EscortGossip(EscortTier tier)
        {
            // Each named tier picks one of three lines; an unknown tier returns an empty string,
            // so a caller showing the result may need to skip empty text.
            switch (tier)
            {
                case EscortTier.Street:    return Pick("The client tipped like a maniac, lol.", "They cried after. Easy money.", "They wanted to talk politics the whole time. Wild.");
                case EscortTier.Madam:     return Pick("Total try-hard. Funny.", "They tried to negotiate. I didn't budge.", "I think they're gonna be a regular.");
                case EscortTier.Executive: return Pick("They stink of old money.", "Pulled out a contract halfway through. Pro move.", "Their spouse definitely knows.");
                case EscortTier.Presidential: return Pick("They were 'adorable'. Brutal.", "Asked to be called 'sir/ma'am'. I charged extra.", "They'll be back tomorrow with friends, mark my words.");
                // Unlike most methods here, the fallback is empty rather than a neutral sentence.
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Heads-up that a walk-up client is on the way. Tone tracks the tier.
        /// </summary>
        public static string WalkUpGossip(EscortTier tier, string customerName)
        {
            // A null, empty or whitespace-only customer name is replaced with "the client", so
            // every line below still reads as a sentence.
            string who = string.IsNullOrWhiteSpace(customerName) ? "the client" : customerName;
            // Each named tier has three variants that put the customer name at the start or in the
            // middle; the default has a single line.
            switch (tier)
            {
                case EscortTier.Street:        return Pick("Heads up, " + who + " is rollin' through. Shay Shay says they're a quick one.", who + " on the way. She's already bored.", who + " coming over. She wants extra for the smell.");
                case EscortTier.Madam:         return Pick(who + " is en route. Amber says they text too much.", who + " pulling up. She says they overtip when nervous.", who + " on the way. She's pretending to be impressed.");
                case EscortTier.Executive:     return Pick(who + " is incoming. Mercedes says they stink of old money. Have fun.", who + " arriving shortly. She thinks they're hiding a divorce.", who + " en route. She wants a bonus if they cry again.");
                case EscortTier.Presidential: return Pick(who + " is on the way. Evangeline says they begged for an opening.", who + " approaching. She says they're 'cute when desperate'.", who + " incoming. She told me they wear the same suit twice. Tragic.");
                default: return who + " is on the way over.";
            }
        }

        /// <summary>
        /// Blackmail-evidence lore line for a client; the target class (mayor/cop/priest)
        /// picks the wording, other clients get a tier-dependent line.
        /// </summary>
        public static string BlackmailLore(EscortTier tier, BlackmailTargetClass targetClass, string ownerName)
        {
            // Same fallback as the walk-up gossip: a blank owner name becomes "the client".
            string who = string.IsNullOrWhiteSpace(ownerName) ? "the client" : ownerName;
            // The target class is checked before the tier, so the Mayor, Cop and Priest lines are
            // the same for every tier and the tier only matters in the default branch.
            switch (targetClass)
            {
                case BlackmailTargetClass.Mayor:
                    return Pick(
                        "Darling, " + who + " talks in his sleep — names, deals, dirty numbers. I wrote down every word for Big Pimp.",
                        "The Mayor is far less composed behind closed doors, darling. What I witnessed tonight is in Big Pimp's keeping now.");
                case BlackmailTargetClass.Cop:
                    return Pick(
                        "Debrief: " + who + " was very... indiscreet tonight. I documented everything — badge number included. The file is with Big Pimp.",
                        "Let's just say " + who + " broke more rules tonight than they enforce in a year. The photos are already with Big Pimp.");
                case BlackmailTargetClass.Priest:
                    return Pick(
                        "Even men of God confess to me, darling. " + who + "'s little secret is in Big Pimp's hands now.",
                        "Bless me, Father... oh wait — it's YOU who needs forgiving. Big Pimp holds the good Father's sins now.");
                // For any other target class, the Madam tier gets her own pair of lines and every
                // other tier, unknown values included, shares the remaining pair.
                default:
                    // Every tier gets a line; the Madam has her own wording.
                    return tier == EscortTier.Madam
                        ? Pick(
                            "Sugar, that " + who + " date? I kept the receipts — and the pictures. Big Pimp knows what to do with them.",
                            who + " got real chatty after hours, sugar. Every word of it is in Big Pimp's hands now.")
                        : Pick(
                            "Darling, " + who + " showed me far more than their inventory. Big Pimp holds the photographs.",
                            "A most revealing evening with " + who + ", darling. The evidence rests with Big Pimp now.");
            }
        }

        /// <summary>Punch reaction copy, indexed by escalation: 1 = first hit.</summary>
        public static string PunchDialogue(EscortTier tier, int hitNumber)
        {
            // Clamp to the 4-step dialogue ladder so beatings at/beyond 4 keep the same permanent-leave line.
            if (hitNumber < 1) hitNumber = 1;
            // Together with the check above, this clamps the hit count to 1..4, so 0 becomes 1 and
            // a seventh hit becomes 4 and hits the default leaving line.
            if (hitNumber > 4) hitNumber = 4;
            // After clamping, cases 1 to 3 are escalating warnings and the default case, reached
            // only by 4, is the leaving line for each tier.
            switch (tier)
            {
                case EscortTier.Street:
                    switch (hitNumber)
                    {
                        case 1: return "Sorry daddy, I’ll work one more night for you without any coke, just don’t get too rough with me.";
                        case 2: return "Hey, that’s gonna leave a mark… aight, I’ll get back to work.";
                        case 3: return "Yo mufucker, you hit me one more time and I’m goin’ back to Big Pimp. This the last night I work for free.";
                        // Reached for a hit count of 4 or more, since the clamp maps every higher
                        // count to 4.
                        default: return "Fuck you, I’m out. I’m goin’ back to Big Pimp.";
                    }
                case EscortTier.Madam:
                    switch (hitNumber)
                    {
                        case 1: return "Alright daddy, I’ll work tonight without product — but watch the hands, hm?";
                        case 2: return "Mmh, that one’s gonna bruise. Fine. Back to work I go.";
                        case 3: return "Hit me one more time, sugar, and I walk straight back to Big Pimp. Last free night.";
                        default: return "We’re done here. I’m going back to Big Pimp.";
                    }
                case EscortTier.Executive:
                    switch (hitNumber)
                    {
                        case 1: return "I’ll overlook that. One more night without supply — but do control yourself.";
                        case 2: return "That was unnecessary. I’ll return to work, this once.";
                        case 3: return "Strike me again and I resign to Big Pimp’s roster. This is your final warning.";
                        default: return "This arrangement is terminated. I’m returning to Big Pimp.";
                    }
                case EscortTier.Presidential:
                    switch (hitNumber)
                    {
                        case 1: return "How crude. I shall work tonight regardless — but mind your manners, darling.";
                        case 2: return "Charming. You’ll find I bruise elegantly. Back to it, then.";
                        case 3: return "Raise your hand once more and I return to Big Pimp’s house. Consider this your last courtesy.";
                        default: return "We are finished. I am returning to Big Pimp.";
                    }
                // An unrecognised tier gets the same short line whatever the hit count.
                default: return "Don’t do that again.";
            }
        }

        /// <summary>Motivation-training level-up announcement text.</summary>
        public static string MotivationLevelUp(EscortTier tier, int level)
        {
            // The escort's name comes from the showroom helper rather than the tier display name
            // used by the re-hire and leave messages.
            string name = bigpimpin.NPC.ShowroomEscorts.GetName(tier);
            // All three variants are shared by every tier; only the inserted name changes, and the
            // level argument is not part of the text.
            return Pick(
                "Ha! " + name + " just got real motivated. She’s movin’ faster and chargin’ more now.",
                "You toughened " + name + " up. Shorter breaks, fatter prices. Keep it gangsta.",
                name + "’s hustle leveled up. She ain’t slowin’ down for nobody.");
        }

        /// <summary>Supa Hoe unlocked popup text.</summary>
        public static string SupaHoeUnlocked(EscortTier tier)
        {
            // Each named tier has one fixed line with no random variant; the default line is a
            // neutral status notice.
            switch (tier)
            {
                case EscortTier.Street:    return "I’m a SUPA HOE now daddy! Don’t need no coke no more, and I ain’t never leavin’ you.";
                case EscortTier.Madam:     return "Consider me a Supa Hoe, daddy. No supply needed, and I’m yours for good.";
                case EscortTier.Executive: return "I’ve transcended, darling. No product required, and I will never resign.";
                case EscortTier.Presidential: return "I am a Supa Hoe now. Untouchable, self-sufficient, and eternally yours.";
                default: return "Supa Hoe status reached.";
            }
        }

        /// <summary>Ack line for the permanent punch-out.</summary>
        public static string PunchedAwayPimpAck(EscortTier tier)
        {
            // Uses the same showroom name lookup as the motivation message, so both messages name
            // the escort the same way.
            string name = bigpimpin.NPC.ShowroomEscorts.GetName(tier);
            // Three variants shared by all tiers; each one says the re-hire costs the full price,
            // and this method only builds that message.
            return Pick(
                "Damn, you beat " + name + " right back to Big Pimp. You wanna run her again, it’s full price.",
                name + " bailed on us — too much rough stuff. Re-hire’s gonna cost you the full ticket.",
                "You pushed " + name + " too far. She’s back with Big Pimp now. Full price to bring her back.");
        }
    }
}
