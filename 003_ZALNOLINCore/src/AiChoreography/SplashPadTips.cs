namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// SplashPad's own tip cards.
///
/// <para>One source, shown in both frontends, the same shape as <see cref="PersonalStyleTips"/> /
/// <see cref="AudioTips"/>: the numbering, the card text and the category live here, so the wording cannot drift between
/// the frontends. Cards are shown in ascending <see cref="OwnTip.Number"/> order; the first is tip 1 and the last is tip 13.</para>
/// </summary>
public static class SplashPadTips
{
    /// <summary>The category both frontends file these cards under.</summary>
    public const string Category = "Tips: SplashPad";

    /// <summary>Every card SplashPad has, in order.</summary>
    public static readonly IReadOnlyList<OwnTip> All = new[]
    {
        new OwnTip(1, "Selecting Water Fixtures",
            "Click the + icon to the right of the Water Block to add your first group type. Then select your preferred group from the list."),

        new OwnTip(2, "Adding Fixture Types",
            "With a group selected, click the + icon below it, then select a fixture type. You can add more fixtures by clicking the + icon."),

        new OwnTip(3, "Add Additional Groups",
            "Click the + icon to the right of the group, then repeat the previous steps for adding water fixtures."),

        new OwnTip(4, "Adding Lights",
            "Click the + icon to the right of Lights, then select the lighting type you want."),

        new OwnTip(5, "Selecting Colors",
            "To choose colors for your choreography, click the Add Colors block, then select the colors you want. "
            + "To expand the palette, click the Complementary button; ZALNOLIN will add colors as needed. Click Done to add "
            + "the colors to the block."),

        new OwnTip(6, "Creativity Level",
            "Set the creativity level for this section of the music. Move towards Familiar for less motion, and "
            + "Adventurous for more."),

        new OwnTip(7, "Preview",
            "Click the Preview button to generate and view the choreography."),

        new OwnTip(8, "Rate the Choreography",
            "Each thumbs up or down teaches SplashPad your taste, so each new idea fits you better."),

        new OwnTip(9, "New Variation",
            "Click the New Variation button to create new choreography based on your ratings."),

        new OwnTip(10, "Continue Rating",
            "Be sure to rate each variation. This helps SplashPad keep improving each new variation it creates for you."),

        new OwnTip(11, "Change Settings",
            "Add or change settings in your blocks to get new looks."),

        new OwnTip(12, "Preview Again",
            "After changing your settings, click the New Variations button again. SplashPad will use your updated "
            + "settings and ratings to create a completely new look."),

        new OwnTip(13, "Send To Grid",
            "Once you have the look you envisioned, click Send To Grid to apply it."),
    };
}
