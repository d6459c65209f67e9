/*
 * A plain data holder of public fields with default values, with no methods or logic.
 */
namespace ElraVel
{
    public class BossEinst
    {
        public string name = "";
        public int basisHp = 100;
        public int hpJeChatter = 20;
        public int dauerMin = 10;
        public int hitSek = 10;
        public double schadenJePunkt = 10.0;
    }
}
