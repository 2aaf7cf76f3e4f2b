/*
 * Tests for the file tools, run through the portal. They cover numbered reads, image scaling,
 * binary and missing files, write and edit diffs, per-turn rewind with conflict detection, and
 * keeping a file's encoding and line breaks on edit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Xunit;

public class FileJobTests {
    [Fact]
    public void Read_numbers_lines_scales_images_and_refuses_binary_files() {
        using (var helper = new Helper()) {
            File.WriteAllText(Path.Combine(helper.Project, "a.txt"), "one\r\ntwo\r\nthree\r\n");
            // offset is 1-based, so offset 2 with limit 1 returns only "2\ttwo\n" with the CRLF
            // reduced to "\n". total_lines is 3, and truncated is true because a line remains.
            var text = helper.Run("windows_read", new { path = "a.txt", offset = 2, limit = 1 });
            Assert.Equal("2\ttwo\n", text["content"]);
            Assert.Equal(3, text["total_lines"]);
            Assert.Equal("utf-8", text["encoding"]);
            Assert.Equal(true, text["truncated"]);
            // A 3000×1000 PNG comes back as JPEG scaled to 1920 wide. The 3:1 ratio is kept, so
            // 1920/3 gives 640 high.
            using (var bitmap = new Bitmap(3000, 1000)) bitmap.Save(Path.Combine(helper.Project, "wide.png"), System.Drawing.Imaging.ImageFormat.Png);
            var image = helper.Run("windows_read", new { path = Path.Combine(helper.Project, "wide.png") });
            Assert.Equal("image/jpeg", image["image_type"]);
            Assert.Equal(1920, image["image_width"]);
            Assert.Equal(640, image["image_height"]);
            // The first two bytes FF D8 are the JPEG start-of-image marker.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, new ArraySegment<byte>(Convert.FromBase64String((string)image["image"]), 0, 2));
            // A zero byte marks the file as binary.
            File.WriteAllBytes(Path.Combine(helper.Project, "b.bin"), new byte[] { 1, 0, 2 });
            Assert.Equal("binary_file", helper.Run("windows_read", new { path = "b.bin" })["error"]);
            Assert.Equal("not_found", helper.Run("windows_read", new { path = "missing.txt" })["error"]);
        }
    }

    [Fact]
    public void Write_and_edits_return_diffs_and_rewind_goes_back_turn_by_turn() {
        using (var helper = new Helper()) {
            string path = Path.Combine(helper.Project, "notes", "n.txt");
            // The write and the first edit belong to turn t1, the second edit to turn t2.
            var written = helper.Run("windows_write", new { path, content = "one\ntwo\n" }, turn: "t1");
            Assert.Equal(true, written["created"]);
            Assert.Contains("+one\n+two\n", (string)written["diff"]);
            Assert.Contains("-two\n+TWO", (string)helper.Run("windows_edit", new { path, old_string = "two", new_string = "TWO" }, turn: "t1")["diff"]);
            Assert.Contains("-one\n+ONE", (string)helper.Run("windows_edit", new { path, old_string = "one", new_string = "ONE" }, turn: "t2")["diff"]);
            // Rewinding t2 puts back the file as it was before t2. Rewinding t1 deletes it,
            // because it did not exist before t1.
            Assert.Equal(new object[] { path }, helper.Run("device_rewind", new { turns = new[] { "t2" } })["restored"]);
            Assert.Equal("one\nTWO\n", File.ReadAllText(path));
            Assert.Equal(new object[] { path }, helper.Run("device_rewind", new { turns = new[] { "t1" } })["deleted"]);
            Assert.False(File.Exists(path));
        }
    }

    [Fact]
    public void Rewind_reports_a_file_changed_after_the_edit_unless_forced() {
        using (var helper = new Helper()) {
            string path = Path.Combine(helper.Project, "c.txt");
            helper.Run("windows_write", new { path, content = "mine" }, turn: "t1");
            // An outside change after the recorded write.
            File.WriteAllText(path, "theirs");
            // Rewind reports the conflict and leaves the file alone. force=true deletes it anyway.
            var refused = helper.Run("device_rewind", new { turns = new[] { "t1" } });
            Assert.Equal(path, ((Dictionary<string, object>)((object[])refused["conflicts"])[0])["path"]);
            Assert.Equal("theirs", File.ReadAllText(path));
            Assert.Equal(new object[] { path }, helper.Run("device_rewind", new { turns = new[] { "t1" }, force = true })["deleted"]);
        }
    }

    [Fact]
    public void Edit_keeps_utf16_bom_and_crlf_line_breaks() {
        using (var helper = new Helper()) {
            string wide = Path.Combine(helper.Project, "w.txt"), crlf = Path.Combine(helper.Project, "r.txt");
            // UTF-16LE with a byte-order mark.
            File.WriteAllText(wide, "héllo\r\n", new UnicodeEncoding(false, true));
            Assert.Equal("utf-16le", helper.Run("windows_edit", new { path = wide, old_string = "héllo", new_string = "hi" })["encoding"]);
            // The byte-order mark FF FE is kept, and each of h, i, CR and LF is written as a
            // two-byte little-endian unit.
            Assert.Equal(new byte[] { 0xFF, 0xFE, (byte)'h', 0, (byte)'i', 0, 13, 0, 10, 0 }, File.ReadAllBytes(wide));
            File.WriteAllText(crlf, "a\r\nb\r\nc\r\n");
            // An old_string with "\n" matches the CRLF text, and the replacement is written back
            // with CRLF.
            helper.Run("windows_edit", new { path = crlf, old_string = "a\nb", new_string = "x\ny" });
            Assert.Equal("x\r\ny\r\nc\r\n", File.ReadAllText(crlf));
        }
    }

    [Fact]
    public void Edit_matching_twice_needs_replace_all() {
        using (var helper = new Helper()) {
            string path = Path.Combine(helper.Project, "d.txt");
            File.WriteAllText(path, "x x");
            // "x" occurs twice, so an edit without replace_all is refused as not_unique.
            Assert.Equal("not_unique", helper.Run("windows_edit", new { path, old_string = "x", new_string = "y" })["error"]);
            Assert.Equal("no_match", helper.Run("windows_edit", new { path, old_string = "z", new_string = "y" })["error"]);
            // replace_all reports the number of replacements made.
            Assert.Equal(2, helper.Run("windows_edit", new { path, old_string = "x", new_string = "y", replace_all = true })["replacements"]);
            Assert.Equal("y y", File.ReadAllText(path));
        }
    }
}
