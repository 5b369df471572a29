/*
 * Holds one high score entry: name, score, date and level.
 */
using System;

namespace SpaceAce.Components {

    public class Highscore {

        public string Username { get; set; }
        public int Score { get; set; }
        public DateTime Date { get; set; }
        public int Level { get; set; }
    }
}
