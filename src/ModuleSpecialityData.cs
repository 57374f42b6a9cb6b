/*
 * Pairs a speciality kind with a uid, both set through the constructor. None is the enum's default
 * value.
 */
namespace Bellanor
{
	public class ModuleSpecialityData
	{
		public enum Speciality
		{
			None,
			Resource,
			Discipline,
			Storage,
			Appeal,
			EnergyBonus,
			EnergyCapacity,
			Fusion,
		}


		public Speciality speciality;
		public string specialityUid;

		public ModuleSpecialityData(Speciality speciality, string specialityUid)
		{
			this.speciality = speciality;
			this.specialityUid = specialityUid;
		}
	}

}
