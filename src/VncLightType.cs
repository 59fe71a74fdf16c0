/*
 * Lists five named light kinds; None is zero, the enum's default.
 */
namespace Keyence.AR.VncClient.Common {
	public enum VncLightType {
		None,
		NotLight,
		Direct,
		Polarization,
		Diffusion
	}
}
