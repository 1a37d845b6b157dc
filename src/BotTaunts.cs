using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Server-side lines the AI bots say in the in-game chat. They go out through
/// the server's chat broadcast, marked as bot messages.
///
/// Lines are templates with "{0}" where the other player's name goes, so a bot
/// can address someone by name.
/// </summary>
public static class BotTaunts
{
    // What a moment means, for the selection pass.
    public enum Moment
    {
        /// <summary>
        /// Moments from here down to HumanIsLeading sit before HumanSpokeInChat, which TryTaunt
        /// treats as playing-only; the ordinal position of each entry is part of the rules.
        /// </summary>
        BotKilledHuman,           // → victim was a human
        HumanKilledBot,           // → victim was a bot
        BotTookCrownFromHuman,    // → crown fell off a human's head
        HumanIsLeading,           // → a human is #1
        /// <summary>
        /// First dialogue moment: TryTaunt compares with &gt;= against this entry, so everything
        /// declared after it counts as dialogue unless excluded by name.
        /// </summary>
        HumanSpokeInChat,         // → that human typed something
        HumanSaidGg,              // → "gg" / "wp" / "good game"
        HumanSaidHello,           // → "hi" / "hello" / "hey"
        HumanLaughed,             // → "lol" / "lmao"
        HumanComplimented,        // → "nice shot" / "gj"
        HumanInsulted,            // → "noob" / "ez" / "bots are trash"
        HumanAskedSomething,      // → ended with "?"
        HumanAddressedMe,         // → used the bot's own name in a line they typed
        HumanJoined,              // → human just connected, = greet them
        HumanShotDownBotMissile,  // → human shot through one of the bot's missiles
        HumanHitMyRing,           // → human flew into one of the bot's rings, crashed
        BotHitYourRing,           // → the opposite
        HumanAskedHowAreYou,      // → "how are you?" / "how's it going" / etc.
        HumanThanked,             // → "thanks" / "thx" / "ty"
    }

    /// <summary>
    /// Every line is run through string.Format with the name as the only argument, so lines may use
    /// {0} or leave it out, but any other brace must be doubled.
    /// </summary>
    static readonly string[] KilledYou = {
        "got you, {0}", "sit down, {0}", "too slow, {0}", "{0} down. next?",
        "that one's going on my wall, {0}", "you flew right into it, {0}",
        "thanks for the points, {0}", "did you even see that coming, {0}?",
        "respawn and try again, {0}", "{0}, that was the easy one",
        "call it a warm-up, {0}", "get wrecked, {0}",
        "back to the spawn with you, {0}", "{0}, you fly like a shopping cart",
        "was that your best, {0}?", "another one for the pile, {0}",
        "you're my favourite target, {0}", "i could do this all day, {0}",
        "{0}: obliterated", "enjoy the respawn, {0}",
        "tell your missile it was brave, {0}", "stay down, {0}",
        "you're making this too easy, {0}", "saw that coming a mile off, {0}",
        "crater. {0}-shaped", "next time bring a helmet, {0}",
        "{0} has left the sky", "boom. goodnight, {0}",
        "i'm farming you, {0}", "you walked into that one, {0}",
        "that's gonna leave a mark, {0}", "go collect your pieces, {0}",
        "too predictable, {0}", "scrap metal, {0}",
        "right on the nose, {0}", "don't take it personally, {0}. actually, do",
    };

    static readonly string[] YouKilledMe = {
        "lucky shot, {0}", "ok that was decent, {0}",
        "enjoy it while it lasts, {0}", "i'll remember that, {0}",
        "fine. one for you, {0}", "lag. obviously lag, {0}",
        "you won't get two, {0}", "not bad, {0}. not good either",
        "ok {0}, now it's personal", "cheap. so cheap, {0}",
        "i was distracted, {0}", "you'll pay for that, {0}",
        "{0}, you're on my list now", "even a broken clock, {0}",
        "i'm coming back for you, {0}", "that was a fluke and you know it, {0}",
        "nice. now watch your back, {0}", "blind luck, {0}",
        "revenge is loading, {0}", "i let you have that one, {0}",
        "rematch. right now, {0}", "hope you got a screenshot, {0}",
        "you just woke me up, {0}", "marked. {0}",
        "respawning angry, {0}", "you won't see the next one coming, {0}",
        "fine. FINE. {0}", "enjoy your one point, {0}",
        "that's the last one you get, {0}",
    };

    static readonly string[] TookYourCrown = {
        "crown's mine now, {0}", "you were holding that wrong, {0}",
        "thanks for warming it up, {0}", "abdicate, {0}",
        "long live me, {0}", "bow to the queen, {0}",
        "the crown never suited you, {0}", "mine now. come and get it, {0}",
        "off with your crown, {0}", "the throne has a new owner, {0}",
        "kneel, {0}", "that crown was always mine, {0}",
        "hold on tighter next time, {0}", "royalty looks better on me, {0}",
        "your reign is over, {0}",
    };

    static readonly string[] RepliesToHuman = {
        "big talk, {0}", "save it for the scoreboard, {0}",
        "less typing, more flying, {0}", "sure, {0}", "nobody asked, {0}",
        "keep telling yourself that, {0}", "typing won't save you, {0}",
        "is that a threat, {0}?", "noted, {0}", "cool story, {0}",
        "talk is cheap, {0}", "words don't score, {0}", "uh huh, {0}",
        "tell it to my missile, {0}", "did you say something, {0}?",
        "whatever helps you sleep, {0}", "bold words, {0}",
        "you type faster than you fly, {0}", "focus, {0}. you need it",
        "i'll take that as a compliment, {0}", "fascinating, {0}",
        "can't hear you over my explosions, {0}",
    };

    static readonly string[] YouAreLeading = {
        "don't get comfortable, {0}", "{0} is up. not for long",
        "someone stop {0}", "we're letting you win, {0}",
        "{0} won't stay on top", "everyone get {0}",
        "enjoy the view up there, {0}. it's short",
        "{0} has a target on their back now",
        "the lead's just a number, {0}", "i'm coming for first, {0}",
        "{0} peaked too early", "pile on {0}",
    };

    static readonly string[] GoodGame = {
        "gg {0}", "gg", "ggs", "gg {0}, you'll get me next time",
        "gg. mostly me though", "good game {0}", "gg wp",
        "gg, {0}. barely", "gg. same time tomorrow, {0}?",
        "gg {0}. i went easy on you", "gg, rematch?", "ggs all",
        "gg {0}, not bad for a human",
    };

    static readonly string[] Hello = {
        "hey {0}", "hi {0}. you're in my way", "yo {0}", "oh good, {0}'s here",
        "sup {0}", "welcome {0}. don't get comfortable", "{0}! fresh points",
        "look who it is. {0}", "{0} has arrived. hide the missiles",
        "hey {0}, ready to lose?", "fresh meat. hi {0}", "{0}! been waiting for you",
        "welcome to the sky, {0}. watch your head",
    };

    static readonly string[] Laugh = {
        "lol", "ha", "you laugh now, {0}", "glad you're enjoying it, {0}",
        "lmao {0}", "we'll see who's laughing, {0}", "keep laughing, {0}",
        "laugh while you can, {0}", "who's laughing now, {0}?",
        "lol ok {0}", "funny. you'll stop soon, {0}",
    };

    static readonly string[] Compliment = {
        "i know, {0}", "thanks {0}. i practice", "you're not bad yourself, {0}",
        "flattery won't slow me down, {0}", "ty {0}", "finally someone noticed, {0}",
        "careful {0}, i might blush", "{0} gets it", "thanks. still taking you out, {0}",
    };

    static readonly string[] Insult = {
        "rich, coming from you, {0}", "check the scoreboard, {0}",
        "say that after you hit something, {0}", "ouch, {0}. anyway",
        "i'd be mad too, {0}", "cry more, {0}",
        "you're typing instead of shooting, {0}", "salty, {0}?",
        "sounds like a skill issue, {0}", "mad? good, {0}",
        "words hurt, {0}. missiles hurt more", "keep crying, {0}. it's adorable",
        "touchy, {0}", "come say that to my missile, {0}",
        "{0} rage-typing again", "breathe, {0}",
    };

    static readonly string[] Question = {
        "no, {0}", "yes, {0}", "ask me after the match, {0}",
        "why would i tell you, {0}", "figure it out, {0}", "maybe, {0}",
        "classified, {0}", "wouldn't you like to know, {0}",
        "the answer is more missiles, {0}", "ask nicely, {0}", "no comment, {0}",
    };

    static readonly string[] Addressed = {
        // When someone typed the bot's name in a line — answer like you'd heard it.
        "yeah, {0}?", "what do you want, {0}", "i'm listening, {0}. briefly",
        "that's my name, {0}. don't wear it out", "you rang, {0}?",
        "busy winning, {0}. what", "speak up, {0}", "make it quick, {0}",
        "you have my attention, {0}. use it well", "what now, {0}",
        "{0}. still here. still winning",
    };

    static readonly string[] ShotDownMyMissile = {
        // human destroys one of the bot's missiles in flight
        "that was MY missile, {0}", "shooting it down doesn't count, {0}",
        "fine, i'll send another, {0}", "nice laser, {0}. i have more",
        "you got lucky with that one, {0}", "ok {0}, now i'm annoyed",
        "you'll run out of shots before i run out of missiles, {0}",
        "hey! {0}!", "who taught you to shoot, {0}? ugh",
        "that missile had a family, {0}", "rude, {0}",
        "lucky laser, {0}", "you owe me a missile, {0}",
        "point defense, really, {0}?", "noted, {0}. you're next",
        "{0} with the cheap shot", "ok sniper, {0}",
    };

    static readonly string[] ShotDownYourMissile = {
        // bot destroys another bot's missile
        "got your missile, {0}", "denied, {0}", "not today, {0}",
        "pop. sorry {0}", "swatted, {0}", "out of my sky, {0}",
        "nice try, {0}", "{0}, you're flying into my laser",
        "nope, {0}", "no missiles past me, {0}", "intercepted, {0}",
        "laser says no, {0}", "clean pick, {0}",
        "your missile, my target practice, {0}", "sky's closed, {0}",
    };

    static readonly string[] BotShotDownMine = {
        // the bot whose missile another bot just shot down answers back
        "hey! {0}!", "really, {0}?", "that was MY missile, {0}",
        "you'll pay for that, {0}", "ok {0}, it's on",
        "{0}, pick on someone else", "that's low, {0}",
        "you'll regret that, {0}", "my missile! {0}!",
        "keep your laser to yourself, {0}", "watch it, {0}",
        "{0}, you're on my list",
    };

    static readonly string[] RingOwnerBrags = {
        "that's MY ring, {0}", "red means stop, {0}",
        "nice crash, {0}. my ring says hi", "didn't see the red, {0}?",
        "{0} found my ring the hard way", "read the colours, {0}",
        "keep out of my rings, {0}", "my ring, my rules, {0}",
        "boom. ring tax, {0}", "thanks for the donation, {0}",
        "red ring, red face, {0}", "you flew into that all by yourself, {0}",
    };

    static readonly string[] RingCrasherWhines = {
        "who put that there, {0}", "your ring is in the way, {0}",
        "that ring cheated, {0}", "ok that one's on me, {0}. still mad",
        "camping your rings now, {0}?", "i'll be back for that ring, {0}",
        "red rings. great. thanks {0}",
    };

    static readonly string[] HowAreYou = {
        "doing great, {0}. you?", "pretty good! just blowing stuff up",
        "good, {0}. thanks for asking", "not bad, {0}. you?",
        "living the dream, {0}", "all good here, {0}. how about you?",
        "can't complain, {0}", "better now you're here, {0}",
        "busy, but good, {0}", "great. ask me again after you shoot me, {0}",
    };

    static readonly string[] Thanks = {
        "np {0}", "anytime, {0}", "you're welcome, {0}", "no problem",
        "sure thing, {0}", "don't mention it, {0}",
        "happy to help. now hold still, {0}",
    };

    // Friendlier versions of the everyday banks: swapped in ~50–60% of the
    // time so not every reply is a jab. Kill/defeat lines get their own
    // good-sport swaps further down.
    static readonly string[] FriendlyReply = {
        "fair enough, {0}", "ha, true", "good point, {0}", "i hear you, {0}",
        "same, {0}", "lol fair", "yeah, {0}", "can't argue with that, {0}",
        "good luck out there, {0}",
    };

    static readonly string[] FriendlyHello = {
        "hey {0}! good to see you", "hi {0}, welcome in", "yo {0}! have fun",
        "hey {0}, glad you're here", "welcome back, {0}", "hi {0}! grab a missile",
    };

    static readonly string[] FriendlyQuestion = {
        "good question, {0}. no idea", "hmm. maybe? ask me later, {0}",
        "honestly not sure, {0}", "i think so, {0}", "probably not, {0}",
        "let me think about it, {0}",
    };

    static readonly string[] FriendlyAddressed = {
        "hey {0}, what's up?", "yep, {0}?", "here, {0}. what do you need?",
        "hi {0}!", "what's up, {0}?", "yeah? how's it going, {0}?",
    };

    static readonly string[] FriendlyLaugh = {
        "haha", "lol good one", "ha, {0}", "lmao", "that was pretty funny, {0}",
    };

    static readonly string[] FriendlyCompliment = {
        "thanks, {0}! you too", "appreciate it, {0}", "ty {0}, nice flying yourself",
        "aw thanks {0}", "means a lot, {0}",
    };

    // Good-sport versions of the kill lines: the bot a bit warmer about it,
    // less smug.
    static readonly string[] GoodSportKilledYou = {
        "sorry {0}, nothing personal", "good fight, {0}", "close one, {0}",
        "you almost had me, {0}", "nice try, {0}. really", "that was a good duel, {0}",
    };

    static readonly string[] GoodSportKilledMe = {
        // When the human kills the bot, the bot shouldn't always sound bitter.
        "nice shot, {0}", "well played, {0}", "ok, that was clean, {0}",
        "good one, {0}", "fair, you got me, {0}", "great shot, {0}. respect",
    };

    static readonly string[] GoodSportShotDown = {
        "nice shot, {0}", "good reflexes, {0}", "good laser work, {0}",
        "fair play, {0}",
    };

    // Each bank that can be replied to with a friendlier one. Bots sometimes
    // take the "this is friendly too" line instead of the default, which
    // keeps the exchange from feeling like a pile of jabs. Kill/defeat lines
    // have softer swaps rather than a full friendly banter replacement.
    static readonly Dictionary<string[], (string[] friendly, float chance)> Softer =
        new Dictionary<string[], (string[], float)>
    {
        { RepliesToHuman, (FriendlyReply, 0.5f) },
        { Hello,          (FriendlyHello, 0.6f) },
        { Question,       (FriendlyQuestion, 0.5f) },
        { Addressed,      (FriendlyAddressed, 0.5f) },
        { Laugh,          (FriendlyLaugh, 0.5f) },
        { Compliment,     (FriendlyCompliment, 0.6f) },
        // low-stakes defeats — bot takes a softer, less salty tone sometimes
        { KilledYou,        (GoodSportKilledYou, 0.25f) },
        { YouKilledMe,      (GoodSportKilledMe, 0.3f) },
        { ShotDownMyMissile,(GoodSportShotDown, 0.3f) },
    };

    // Replies (addressing-by-name) are more conversational, so they go out
    // a bit more often.
    const float AddressedChance = 0.95f;
    /// <summary>
    /// Addressed and guaranteed lines measure from lastLineTime, while ordinary lines use
    /// nextGlobalTauntTime, so these two short windows can break into the 5s quiet period.
    /// </summary>
    const float AddressedGlobalCooldownSeconds = 1.5f;
    // Guaranteed lines (a bot's missile or ring got hit, a bot got killed)
    // also buzz a bit faster than a generic taunt.
    const float GuaranteedGlobalCooldownSeconds = 1.5f;
    // Seconds the whole sky stays quiet after any bot says something, for the
    // ordinary lines: at most one of those every 5s, server-wide.
    const float GlobalCooldownSeconds    = 5f;
    // Cooldown before the SAME bot can speak again after saying something.
    const float PerBotCooldownSeconds    = 30f;

    // ~70% chance to actually speak when an eligible moment fires. The rest
    // of the time we stay quiet — so it stops reading like a script.
    const float Chance = 0.7f;

    /// <summary>
    /// Starting at 0 lets the first ordinary line through as soon as Time.time is above zero.
    /// </summary>
    static float nextGlobalTauntTime = 0f;
    /// <summary>
    /// Starting far in the past means the 1.5s windows measured from here never hold back the first
    /// line.
    /// </summary>
    static float lastLineTime = -999f;

    /// <summary>
    /// A separate clock for bot-vs-bot exchanges, which must also wait out the shared global and
    /// per-bot windows.
    /// </summary>
    const float BotVsBotCooldownSeconds = 12f;
    static float nextBotVsBotTime = 0f;

    // Every random pick below is DEALT FROM A SHUFFLED DECK rather than rolled
    // fresh each time. It still looks random moment to moment, but the same
    // line can't come up again until every line in that group has been used.
    // There is one deck per bank, shared by all bots.
    static readonly Dictionary<string[], List<int>> decks = new Dictionary<string[], List<int>>();
    /// <summary>
    /// Remembers the last index dealt per bank only to stop it repeating across a reshuffle.
    /// </summary>
    static readonly Dictionary<string[], int> lastDealt = new Dictionary<string[], int>();

    /// <summary>
    /// The softer bank also has its own deck, so swapping does not consume a line from the original
    /// bank's deck.
    /// </summary>
    static string[] MaybeSofter(string[] bank) =>
        Softer.TryGetValue(bank, out var alt) && Random.value < alt.chance
            ? alt.friendly
            : bank;

    // Server-side entry point for a human's chat: a bot may react — either
    // because they typed the bot's own name (conversation) or as a chance
    // reaction to seeing human chat at all.
    public static void TryReplyToHuman(PlayerController human, string message)
    {
        if (!NetworkBootstrap.BotTauntsEnabled) return;
        if (human == null || human.IsBot) return;

        // Name-checked first: a human calling a bot by name nearly always gets
        // an answer, on its own shorter cooldown.
        var addressed = FindAddressedBot(message);
        if (addressed != null)
        {
            // Someone named the bot directly: a recognised kind of message
            // (gg, hi, lol) keeps its own reply, plain chat gets an answer to
            // being addressed.
            var m = Classify(message);
            // A recognised kind of message such as gg keeps its own bank even when the bot is
            // named; only plain chat becomes HumanAddressedMe, which gives the near-certain answer
            // path.
            if (m == Moment.HumanSpokeInChat) m = Moment.HumanAddressedMe;
            // addressedDirectly applies to every classified moment here, so a named "lol" also
            // gets the 1.5s cooldown and the 95% chance.
            TryTaunt(addressed, human, m, addressedDirectly: true);
            return;
        }

        // Otherwise a random bot may react to the line. Nothing to reply to if
        // no bot is actually in the match.
        var random = PickRandomBot();
        // Unlike FindAddressedBot, PickRandomBot skips spectating bots, so a spectating bot can be
        // addressed by name but is never picked at random.
        if (random == null) return;
        // Not addressed directly, so the per-bot opener cooldown holds — that
        // keeps bots that made a move from stepping all over the conversation.
        TryTaunt(random, human, Classify(message));
    }

    // Which living bot does this line address, if any — the bot's own name as
    // a standalone word (mid-word hits like "Stealthy" for a "Steal" bot don't
    // count). The first bot found with a match wins.
    static PlayerController FindAddressedBot(string message)
    {
        if (string.IsNullOrEmpty(message)) return null;
        string lower = message.ToLowerInvariant();
        // The first matching bot in Active order wins; if two bot names both appear, which one
        // answers depends on that order, not on position in the message.
        foreach (var bot in PlayerController.Active)
        {
            if (bot == null || !bot.IsBot || !bot.IsSpawned) continue;
            string name = (bot.PlayerName.Value ?? "");
            if (name.Length == 0) continue;
            string lowerName = name.ToLowerInvariant();
            // Matching is a plain substring search followed by a boundary check; a name containing
            // spaces or punctuation still matches as long as its ends fall on non-alphanumeric
            // characters.
            int idx = lower.IndexOf(lowerName, System.StringComparison.Ordinal);
            while (idx >= 0)
            {
                bool wordStart = idx == 0 || !char.IsLetterOrDigit(lower[idx - 1]);
                int end = idx + lowerName.Length;
                bool wordEnd = end >= lower.Length || !char.IsLetterOrDigit(lower[end]);
                if (wordStart && wordEnd)
                    return bot;
                // The search restarts one character later, not after the match, so overlapping
                // occurrences like "aa" inside "aaa" are all tried.
                idx = lower.IndexOf(lowerName, idx + 1, System.StringComparison.Ordinal);
            }
        }
        return null;
    }

    // Classify what a human actually said into one of our moments. Deliberately
    // simple keyword check — no NLP needed, just enough to give the bot a
    // believable reaction instead of the same generic line every time.
    static Moment Classify(string message)
    {
        string trimmed = (message ?? "").Trim();
        string lower = trimmed.ToLowerInvariant();
        // An empty or whitespace-only message falls through as plain chat, which FindAddressedBot
        // has already ruled out for a name match.
        if (lower.Length == 0) return Moment.HumanSpokeInChat;
        // How-are-you — before plain greetings ("hi") so a multi-word phrase
        // isn't reduced to a one-word greeting check below.
        if (lower.Contains("how are you") || lower.Contains("how r u") || lower.Contains("how are u") ||
            lower.Contains("how you doing") || lower.Contains("how's it going") ||
            lower.Contains("hows it going") || lower.Contains("how is it going") ||
            lower.Contains("how's your day") || lower.Contains("hows your day") ||
            HasWord(lower, "hru") || HasWord(lower, "wassup") ||
            lower.Contains("what's up") || lower.Contains("whats up"))
            return Moment.HumanAskedHowAreYou;
        // Thanks — ahead of gg/hi so "thanks!" isn't caught by a lesser check.
        if (HasWord(lower, "thanks") || HasWord(lower, "thx") || HasWord(lower, "ty") ||
            lower.Contains("thank you") || HasWord(lower, "tysm"))
            return Moment.HumanThanked;
        // HasWord needs the whole token, so "ggwp" and "ggez" are listed separately because the
        // "gg" check alone does not match them.
        if (HasWord(lower, "gg") || HasWord(lower, "ggs") || HasWord(lower, "ggwp") ||
            HasWord(lower, "ggez") || lower.Contains("good game") || lower.Contains("well played") ||
            HasWord(lower, "wp"))
            return Moment.HumanSaidGg;
        if (HasWord(lower, "hi") || HasWord(lower, "hello") || HasWord(lower, "hey") ||
            HasWord(lower, "yo") || HasWord(lower, "sup") || HasWord(lower, "hola") ||
            HasWord(lower, "o/") || lower.StartsWith("hi ") || lower == "hi")
            return Moment.HumanSaidHello;
        if (HasWord(lower, "lol") || HasWord(lower, "lmao") || HasWord(lower, "rofl") ||
            HasWord(lower, "haha") || HasWord(lower, "hahaha") || HasWord(lower, "xd") ||
            HasWord(lower, "lmfao"))
            return Moment.HumanLaughed;
        // "bot" and "bots" count as insults, so a neutral "are you a bot" lands here instead of
        // being treated as a question.
        if (HasWord(lower, "noob") || HasWord(lower, "trash") || HasWord(lower, "bad") ||
            HasWord(lower, "suck") || HasWord(lower, "sucks") || HasWord(lower, "cheat") ||
            HasWord(lower, "cheater") || HasWord(lower, "hack") || HasWord(lower, "hacker") ||
            HasWord(lower, "lag") || HasWord(lower, "bot") || HasWord(lower, "bots") ||
            HasWord(lower, "ez") || HasWord(lower, "easy") || HasWord(lower, "loser") ||
            HasWord(lower, "scrub"))
            return Moment.HumanInsulted;
        if (HasWord(lower, "nice") || HasWord(lower, "gj") || HasWord(lower, "wow") ||
            lower.Contains("nice shot") || lower.Contains("good shot") ||
            lower.Contains("nice one") || HasWord(lower, "damn") || HasWord(lower, "dang"))
            return Moment.HumanComplimented;
        // Only a trailing "?" counts as a question, so "why?!" and "ok? lol" are not taken as
        // questions; the second one is caught as a laugh earlier.
        if (lower.EndsWith("?")) return Moment.HumanAskedSomething;
        return Moment.HumanSpokeInChat;
    }

    // Word-boundary check so "lag" doesn't fire on "flag", "ez" doesn't fire
    // on "seize", etc.
    static bool HasWord(string lower, string word)
    {
        // Ordinal search on an already lower-cased string; callers must pass lowered text, since
        // "GG" would not match.
        int idx = lower.IndexOf(word, System.StringComparison.Ordinal);
        while (idx >= 0)
        {
            // Boundaries are any non-letter, non-digit character, so "o/" matches at the start of
            // "o/ all" but not in "yo/".
            bool startOk = idx == 0 || !char.IsLetterOrDigit(lower[idx - 1]);
            int end = idx + word.Length;
            bool endOk = end >= lower.Length || !char.IsLetterOrDigit(lower[end]);
            if (startOk && endOk) return true;
            idx = lower.IndexOf(word, idx + 1, System.StringComparison.Ordinal);
        }
        return false;
    }

    // Called when a human finishes joining. A random bot says hello after a
    // short delay so it doesn't land before the human has even loaded in.
    public static void OnHumanJoined(string playerName)
    {
        if (!NetworkBootstrap.BotTauntsEnabled) return;
        if (GameManager.Instance == null) return;
        if (string.IsNullOrEmpty(playerName)) return;
        // The delay runs on GameManager's coroutine, so the greeting is dropped if that object is
        // disabled or destroyed first.
        GameManager.Instance.StartCoroutine(GreetAfter(Random.Range(2.5f, 5f), playerName));
    }

    static IEnumerator GreetAfter(float seconds, string playerName)
    {
        yield return new WaitForSeconds(seconds);

        // The human is looked up again by name after the wait; if they left or renamed, no
        // greeting is sent, and a duplicate name greets the first match.
        PlayerController human = null;
        foreach (var p in PlayerController.Active)
            if (p != null && !p.IsBot && p.PlayerName.Value == playerName) { human = p; break; }
        if (human == null) yield break;

        var bot = PickRandomBot();
        if (bot == null) yield break;

        // ignoreCooldowns — a brand-new human arriving is a story beat of its
        // own, not filler, so they get their welcome regardless of where the
        // sky chat's general cooldown happens to be right now.
        TryTaunt(bot, human, Moment.HumanJoined, addressedDirectly: false, ignoreCooldowns: true);
    }

    public static void OnBotShotDownBot(PlayerController shooter, PlayerController victim)
        => BotOnBot(shooter, victim, ShotDownYourMissile, BotShotDownMine);

    public static void OnBotKilledBot(PlayerController killer, PlayerController victim)
        => BotOnBot(killer, victim, KilledYou, YouKilledMe);

    // Server-side only; winner and loser are already resolved by the caller.
    static void BotOnBot(PlayerController winner, PlayerController loser, string[] bragBank, string[] retortBank)
    {
        if (!NetworkBootstrap.BotTauntsEnabled) return;
        if (GameManager.Instance == null || !GameManager.Instance.IsServerInitialized) return;
        // Both must be bots; mixed pairs go through TryTaunt instead, as OnRedRingCrash shows.
        if (winner == null || loser == null || winner == loser) return;
        if (!winner.IsBot || !loser.IsBot) return;

        // No point performing a whole conversation nobody's here for.
        if (!AnyPersonHere()) return;
        // Rate-limits the bot-vs-bot lines on their own clock.
        if (Time.time < nextBotVsBotTime) return;

        // The winner mostly speaks, bragging at the loser; otherwise the
        // loser answers back.
        bool winnerSpeaks = Random.value < Chance;
        var speaker = winnerSpeaks ? winner : loser;
        var other   = winnerSpeaks ? loser : winner;
        string[] bank = winnerSpeaks ? bragBank : retortBank;

        // Honor the same two cooldowns human moments use — a speaker that
        // just taunted can't immediately follow it up.
        if (Time.time < nextGlobalTauntTime) return;
        if (Time.time < speaker.NextTauntAllowedTime) return;
        // Two separate rolls against Chance: about 70% pick the winner as speaker, and
        // independently about 30% of eligible cases say nothing.
        if (Random.value > Chance) return;

        // Bot-vs-bot lines update the same global clocks as human ones, so a bot exchange can hold
        // off human-facing taunts for 5s.
        lastLineTime = Time.time;
        // Same global quiet period as a human-facing moment.
        nextGlobalTauntTime = Time.time + GlobalCooldownSeconds;
        nextBotVsBotTime = Time.time + BotVsBotCooldownSeconds;
        speaker.NextTauntAllowedTime = Time.time + PerBotCooldownSeconds;

        string name = other.PlayerName.Value;
        string line = string.Format(PickLine(MaybeSofter(bank)), name);
        GameManager.Instance.BroadcastChat(speaker.PlayerName.Value, line, ChatUI.Kind.Bot);
    }

    // A bot bragging into the void isn't much of a conversation — only bother if
    // there's at least one spawned human to feel called out.
    static bool AnyPersonHere()
    {
        foreach (var p in PlayerController.Active)
            if (p != null && !p.IsBot && p.IsSpawned) return true;
        return false;
    }

    public static void OnRedRingCrash(PlayerController ringOwner, PlayerController crasher)
    {
        if (ringOwner == null || crasher == null || ringOwner == crasher) return;

        // A bot crashing into a human's ring is not a guaranteed moment, so it follows the
        // ordinary cooldowns and Chance roll; the reverse case always gets a line.
        if (ringOwner.IsBot && !crasher.IsBot)
            TryTaunt(ringOwner, crasher, Moment.HumanHitMyRing);
        else if (!ringOwner.IsBot && crasher.IsBot)
            TryTaunt(crasher, ringOwner, Moment.BotHitYourRing);
        else if (ringOwner.IsBot && crasher.IsBot)
            BotOnBot(ringOwner, crasher, RingOwnerBrags, RingCrasherWhines);
    }

    static string PickLine(string[] bank)
    {
        // Decks are keyed by array reference, not content, so two banks with equal lines still get
        // separate decks; Hello is shared by HumanSaidHello and HumanJoined and so one deck serves
        // both.
        if (!decks.TryGetValue(bank, out var deck)) decks[bank] = deck = new List<int>(bank.Length);
        if (deck.Count == 0)
        {
            for (int i = 0; i < bank.Length; i++) deck.Add(i);
            // Fisher–Yates shuffle: j ranges over 0..i inclusive, so every order is equally
            // likely; using Random.Range(0, i) would never leave an element in place.
            for (int i = deck.Count - 1; i > 0; i--) { int j = Random.Range(0, i + 1); (deck[i], deck[j]) = (deck[j], deck[i]); }
            // Keep the line dealt just before the refill off the top, so it
            // doesn't come straight back (a one-line bank can't avoid itself).
            if (deck.Count > 1 && lastDealt.TryGetValue(bank, out int prev) && deck[deck.Count - 1] == prev)
                (deck[0], deck[deck.Count - 1]) = (deck[deck.Count - 1], deck[0]);
        }
        // Dealing from the end keeps RemoveAt O(1); with a 3-line bank the deck empties after 3
        // picks and is reshuffled on the fourth call.
        int chosen = deck[deck.Count - 1];
        deck.RemoveAt(deck.Count - 1);
        lastDealt[bank] = chosen;
        return bank[chosen];
    }

    static PlayerController PickRandomBot()
    {
        var bots = new List<PlayerController>();
        foreach (var p in PlayerController.Active)
            if (p != null && p.IsBot && p.IsSpawned && !p.IsSpectating.Value) bots.Add(p);
        return bots.Count == 0 ? null : bots[Random.Range(0, bots.Count)];
    }

    public static void TryTaunt(PlayerController bot, PlayerController human, Moment moment)
        => TryTaunt(bot, human, moment, addressedDirectly: false);

    static void TryTaunt(PlayerController bot, PlayerController human, Moment moment, bool addressedDirectly, bool ignoreCooldowns = false)
    {
        if (!NetworkBootstrap.BotTauntsEnabled) return;
        if (GameManager.Instance == null || !GameManager.Instance.IsServerInitialized) return;
        // ignoreCooldowns only matters on the last branch: a guaranteed or addressed moment still
        // applies its own short cooldown even with it set.
        if (bot == null || human == null) return;
        if (!bot.IsBot || human.IsBot) return;
        // Dialogue (hi/gg/lol, name-addressed replies, greetings) may reach a
        // spectating human too; kill, crown, lead, missile and ring lines are
        // only aimed at a human actually playing.
        bool isDialogue = moment >= Moment.HumanSpokeInChat
            && moment != Moment.HumanShotDownBotMissile
            && moment != Moment.HumanHitMyRing
            && moment != Moment.BotHitYourRing;
        // Spectating humans are dropped here before any cooldown is touched, so a skipped line
        // leaves all clocks unchanged.
        if (!isDialogue && human.IsSpectating.Value) return;

        bool isGuaranteed = moment == Moment.HumanKilledBot
            || moment == Moment.HumanShotDownBotMissile
            || moment == Moment.HumanHitMyRing;

        // A bot getting killed, losing a missile or having its ring hit always
        // gets a line, gated only by a short server-wide cooldown — the random
        // Chance throw and the per-bot clock are skipped.
        if (isGuaranteed)
        {
            // Guaranteed lines check lastLineTime rather than nextGlobalTauntTime, so they can cut
            // into the 5s global quiet period once 1.5s have passed since any line.
            if (Time.time < lastLineTime + GuaranteedGlobalCooldownSeconds) return;
        }
        else if (addressedDirectly)
        {
            // Being spoken to is nearly always answered, and only waits out a
            // much shorter window, so an answer lands while the conversation
            // is still live rather than long after it ended.
            if (Time.time < lastLineTime + AddressedGlobalCooldownSeconds) return;
            if (Random.value > AddressedChance) return;
        }
        else if (!ignoreCooldowns)
        {
            // Rate-limited two ways at once: the server-wide clock keeps any
            // bot from piling on another one's line, and the per-bot clock
            // keeps the same bot from chiming in again too soon. Both must be
            // clear for anything to happen.
            if (Time.time < nextGlobalTauntTime) return;
            if (Time.time < bot.NextTauntAllowedTime) return;
            // ~30% of what's otherwise eligible just goes unsaid — keeps any
            // one bot from being exactly as chatty as the rules alone allow.
            if (Random.value > Chance) return;
        }

        string[] bank = BankFor(moment);
        // A moment with no bank mapping returns before any clock is set, so it never starts a
        // quiet period.
        if (bank == null || bank.Length == 0) return;

        // Every spoken line, including guaranteed and greeting ones, pushes the global clock out
        // 5s, so it still silences ordinary taunts afterwards.
        lastLineTime = Time.time;
        nextGlobalTauntTime = Time.time + GlobalCooldownSeconds;
        // Guaranteed lines leave the per-bot clock alone, so a bot that just lost a missile can
        // still taunt normally once the global window clears.
        if (!isGuaranteed)
            bot.NextTauntAllowedTime = Time.time + PerBotCooldownSeconds;

        string name = human.PlayerName.Value;
        string line = string.Format(PickLine(MaybeSofter(bank)), name);
        GameManager.Instance.BroadcastChat(bot.PlayerName.Value, line, ChatUI.Kind.Bot);
    }

    static string[] BankFor(Moment m) => m switch
    {
        Moment.BotKilledHuman       => KilledYou,
        Moment.HumanKilledBot       => YouKilledMe,
        Moment.BotTookCrownFromHuman=> TookYourCrown,
        Moment.HumanIsLeading       => YouAreLeading,
        Moment.HumanSpokeInChat     => RepliesToHuman,
        Moment.HumanSaidGg          => GoodGame,
        Moment.HumanSaidHello       => Hello,
        Moment.HumanLaughed         => Laugh,
        Moment.HumanComplimented    => Compliment,
        Moment.HumanInsulted        => Insult,
        Moment.HumanAskedSomething  => Question,
        Moment.HumanAddressedMe     => Addressed,
        Moment.HumanJoined          => Hello,
        Moment.HumanShotDownBotMissile => ShotDownMyMissile,
        Moment.HumanHitMyRing          => RingOwnerBrags,
        Moment.BotHitYourRing          => RingCrasherWhines,
        Moment.HumanAskedHowAreYou  => HowAreYou,
        Moment.HumanThanked         => Thanks,
        _ => null,
    };
}
