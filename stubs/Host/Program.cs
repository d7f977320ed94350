// Stand-in for the host program that starts the helper: Host DIR [--owner HWND] starts
// DIR/C10GuiHost32.exe with --dir DIR, prints the helper's frames and passes its stderr through,
// and takes lines from standard input:
//   elec HEX... | temp HEX... | mouse X Y TYPE | frame FILE (a PPM picture) | quit
using System;
using System.IO;
using System.Linq;

internal static class Program
{
    private static int Main(string[] args)
    {
        string dir = Path.GetFullPath(args.Length > 0 ? args[0] : "out");
        string owner = args.Length > 2 && args[1] == "--owner" ? args[2] : null;
        using (HelperLink link = new HelperLink(dir, owner, Console.Error.WriteLine, Console.WriteLine))
        {
            Console.WriteLine("R 0x" + link.Dialog.ToString("X"));
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] t = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 0) continue;
                if (t[0] == "elec" || t[0] == "temp")
                    link.Send((byte)(t[0] == "elec" ? 2 : 3), t.Skip(1).Select(h => Convert.ToByte(h, 16)).ToArray());
                else if (t[0] == "mouse" && t.Length == 4)
                    link.Mouse(int.Parse(t[1]), int.Parse(t[2]), int.Parse(t[3]));
                else if (t[0] == "frame" && t.Length == 2)
                {
                    Frame f = link.ReadFrame();
                    WritePpm(t[1], f);
                    Console.WriteLine("frame " + t[1] + " " + f.Width + "x" + f.Height + " seq " + f.Sequence);
                }
                else Console.WriteLine("? " + line);
            }
            Console.WriteLine("exit " + link.Quit());
        }
        return 0;
    }

    private static void WritePpm(string path, Frame f)
    {
        byte[] rgb = new byte[f.Width * f.Height * 3];
        for (int i = 0; i < f.Width * f.Height; i++)
        {
            rgb[i * 3] = f.Pixels[i * 4 + 2];
            rgb[i * 3 + 1] = f.Pixels[i * 4 + 1];
            rgb[i * 3 + 2] = f.Pixels[i * 4];
        }
        using (FileStream s = File.Create(path))
        {
            byte[] head = System.Text.Encoding.ASCII.GetBytes("P6\n" + f.Width + " " + f.Height + "\n255\n");
            s.Write(head, 0, head.Length);
            s.Write(rgb, 0, rgb.Length);
        }
    }
}
