/*
 * Holds the mesh references built for one cabin model part, with optional opaque and glass meshes
 * kept apart.
 */
using System.Collections.Concurrent;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;
namespace GondolaCableCar;

internal readonly record struct LargeCabinModelMesh(
    LargeCabinModelPart Part,
    MultiTextureMeshRef? Opaque,
    MultiTextureMeshRef? Glass);
