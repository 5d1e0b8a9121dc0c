// 게임의 대역(stand-in)이다. 진짜 게임은 여기 없다.
// 런처가 넘긴 명령줄 인자를 한 줄에 하나씩 옆의 game-args.txt에 쓰고 끝난다.
using System;
using System.IO;

namespace IFighter.Stubs
{
    static class Program
    {
        static int Main(string[] args)
        {
            File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game-args.txt"), args);
            return 0;
        }
    }
}
