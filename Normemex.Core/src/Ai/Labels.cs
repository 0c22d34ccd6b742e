namespace Normemex.Core.Ai;
using System.Linq;

/// <summary>The words the indexer tells CLIP to answer with.
///
/// CLIP does not read these as instructions. It embeds every label in the same space as the
/// pictures and then reports which embedded label each picture's own embedding is closest to -
/// so "a sports game" is not a rule, it is the point a basketball court and a football field
/// agree on.
///
/// There is deliberately no "a face": named people come from a separate pipeline.</summary>
public static class Labels
{
    /// <summary>Every label, in the order the indexer offers them.</summary>
    public static readonly string[] All =
    {
        // People - fallback only; named detection is a separate pipeline
        "people", "a child", "a baby",
        // groups of people
        "a family", "a crowd", "a selfie",
        // a single person
        "a portrait",
        // occasions
        "a wedding", "a birthday party", "a graduation",
        "a concert", 
        "a sports game",
        "a football game",
        "a baseball game", "a basketball game", "a soccer game", 
        "a dance", "a church", "a classroom", "a meeting", "a presentation", "an interview",
        // animals
        "a dog", "a cat", "a horse", "a cow", "a chicken", "a bird", "a fish", "a deer",
        "bees", "a beehive", "a farm animal",
        // nature
        "a beach", "the ocean", "a lake", "a river", "a waterfall", "mountains", "a forest",
        "a field", "a farm", "a garden", "a desert",
        "snow", "a sunset", "a sunrise", "the night sky", "fireworks", "clouds", "rain",
        // places
        "a city skyline", "a street", "a highway", "a bridge", "a park", "a playground",
        "a pool", "a campfire",
        // structures
        "a tent", "a house", "a building", "a barn", "a metal building", "a carport", "a garage",
        "a shed", "a pole barn",
        // what-the-crews-are-doing
        "a construction site", "concrete", "a concrete slab", "a driveway", "a sidewalk", "a patio",
        "a foundation", "rebar", "formwork", "a concrete truck",
        // the machines
        "an excavator", "a skid steer", "a tractor", "a dump truck",
        "a crane",
        // framing and finish
        "lumber", "a roof", "framing", "drywall", "a fence", "a deck", "stairs",
        "tools", "a ladder",
        // plans
        "a blueprint", "a floor plan",
        "a measuring tape",
        // places
        "a kitchen", "a bathroom", "a bedroom", "a living room", "an office", "a workshop",
        "a warehouse", "a store", "a restaurant",
        // furniture
        "furniture", "cabinets", "a fireplace", "a window", "a door",
        // vehicles
        "a car", "a pickup truck", "a semi truck", "a trailer", "a motorcycle", "a boat",
        "an airplane", "a train", "a bicycle", "an engine", "a dashboard", "food", "a cake", "a meal", "drinks", "flowers",
        // plant life
        "a tree", "plants",
        // seasonal
        "a christmas tree", "christmas decorations", "a halloween costume",
        // things
        "toys", "a game console", "a guitar", "a piano", "a drum set", "a microphone",
        "a camera", "a drone", "a computer", "a laptop", "a phone", "a television", "a screen",
        "a book", "a painting", "a drawing", "a flag", "a logo", "a sign", "a map",
        "money", "jewelry", "clothes", "shoes", "a hat", "a uniform",

        // documents and screens
        "a document", "a receipt", "an invoice", "a letter", "a form", "a spreadsheet",
        "a chart", "a diagram", "handwriting", "a whiteboard",
        "a screenshot", "a website", "a text message", "an app screen", "a video game", "a slide",

        // cards and slips
        "a business card", "a certificate", "an id card", "a check",
        "a calendar",
        // production: sets, studios, the editor's timeline and the titler
        "a film set", "a stage", "studio lighting", "a green screen", "a recording studio",
        "a timeline", "a title card",
        // shot types
        "an aerial view",
        "a close-up", "a time-lapse",
        // leader material: black cards and color bars
        "a black screen", "color bars"
    };
}
