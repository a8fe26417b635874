/*
 * Stand-in for the port's native library zdk, its renderer and device layer, which is not rebuilt
 * here. The launcher only loads it, so it holds no more than one exported function.
 */
int zdk_version(void) { return 1; }
