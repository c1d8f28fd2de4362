/*
 * The rules the jobs rest on: the range and form checks of the page's messages, the desktop
 * colour matrix check and the overlay's premultiplied pixels.
 */
using System;
using System.Collections;
using System.Reflection;
using NUnit.Framework;
using static Kairo.Tests.Studio;

namespace Kairo.Tests
{
    /// <summary>
    /// NUnit runs fixtures that carry an Order before those that do not, so these checks come ahead
    /// of the rest once Studio has started the program.
    /// </summary>
    [TestFixture, Order(1)]
    public class Rules
    {
        [Test]
        public void MessagesOutsideTheirRangesAreRefusedWithANotice()
        {
            // Each Post clears the collected messages, posts one message and waits for the first
            // "notice" reply, whose text names the single field that message gets wrong: a named
            // colour instead of a hex code, a strength of 30, or a clip with no preset code.
            Assert.That(Post(new { type = "tint", color = "red", strength = 5, enabled = true }, "notice")["text"], Is.EqualTo("Choose a valid screen tint."));
            Assert.That(Post(new { type = "tint", color = "#FFA352", strength = 30, enabled = true }, "notice")["text"], Is.EqualTo("Invalid strength value."));
            Assert.That(Post(new { type = "clip", text = "hello" }, "notice")["text"], Is.EqualTo("Invalid preset code."));
        }

        [Test]
        public void TheColourMatrixMustBeWholeFiniteAndKeepItsFixedEntries()
        {
            // The ones at indices 0, 6, 12, 18 and 24 (row times five plus column, with row equal
            // to column) make a 5x5 identity. Each variant below breaks one rule: 24 entries,
            // index 15 (row 3, column 0) moved off its value, or a NaN at index 7.
            float[] identity = new float[25]; identity[0] = identity[6] = identity[12] = identity[18] = identity[24] = 1;
            Assert.That(Validate(new ArrayList(new float[24])), Does.Contain("Incomplete color adjustment."));
            float[] moved = (float[])identity.Clone(); moved[15] = 0.5f;
            Assert.That(Validate(new ArrayList(moved)), Does.Contain("Invalid color adjustment."));
            float[] broken = (float[])identity.Clone(); broken[7] = float.NaN;
            Assert.That(Validate(new ArrayList(broken)), Does.Contain("Invalid color adjustment."));
        }

        /// <summary>
        /// Reflection wraps whatever Validate throws in a TargetInvocationException, so the inner
        /// message is returned; "accepted" means it returned without throwing.
        /// </summary>
        static string Validate(IList matrix)
        {
            try { Program.GetType("Kairo.DesktopColors").GetMethod("Validate", Any).Invoke(null, new object[] { matrix }); return "accepted"; }
            catch (TargetInvocationException e) { return e.InnerException.Message; }
        }

        [Test]
        public void OverlayPixelsArePremultipliedBgraOfTheRightSize()
        {
            MethodInfo premultiply = Program.GetType("Kairo.LayerOverlay").GetMethod("Premultiply", Any);
            // Worked case for size 1: input 200, 0, 0, 128 gives 200 × 128 / 255 ≈ 100.4, kept as
            // 100, and that red value comes out at index 2 with alpha unchanged, so the output is
            // in BGRA order.
            Assert.That(premultiply.Invoke(null, new object[] { new byte[] { 200, 0, 0, 128 }, 1 }), Is.EqualTo(new byte[] { 0, 0, 100, 128 }));
            // An eight-byte buffer does not fit size 1 and is refused; Throws.InnerException is
            // needed because Invoke wraps the exception.
            Assert.That(() => premultiply.Invoke(null, new object[] { new byte[8], 1 }), Throws.InnerException.Message.EqualTo("Invalid crosshair size."));
        }
    }
}
