// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorSelectionBoxes: the selection boxes of an entity's attachment points.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.GameContent
{
    public class EntityBehaviorSelectionBoxes : EntityBehavior
    {
        public EntityBehaviorSelectionBoxes(Entity entity) : base(entity) { }
        public override string PropertyName() => "selectionboxes";
        public AttachmentPointAndPose[] selectionBoxes = Array.Empty<AttachmentPointAndPose>();
        // The stand-in tesselates nothing: the boxes are the attachment points of the entity's shape (in element order),
        // placed once when the behaviour is initialized.
        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            OnTesselated();
        }
        public override void OnTesselated()
        {
            var client = entity.Properties?.Client;
            var shape = client?.LoadedShapeForEntity ?? client?.LoadedShape
                ?? (client?.Shape?.Base != null && entity.Api != null ? Shape.TryGet(entity.Api, client.Shape.Base) : null);
            if (shape == null) return;
            var boxes = new List<AttachmentPointAndPose>();
            void Collect(ShapeElement[] elements)
            {
                foreach (var el in elements ?? Array.Empty<ShapeElement>())
                {
                    foreach (var ap in el.AttachmentPoints ?? Array.Empty<AttachmentPoint>())
                    {
                        ap.ParentElement = el;
                        boxes.Add(new AttachmentPointAndPose { AttachPoint = ap });
                    }
                    Collect(el.Children);
                }
            }
            Collect(shape.Elements);
            selectionBoxes = boxes.ToArray();
        }
        /// <summary>The attachment point code of a selection box index (counted from 1, as in an EntitySelection), or null.</summary>
        public string AttachmentPointCodeAt(int selectionBoxIndex)
            => selectionBoxIndex >= 1 && selectionBoxIndex <= selectionBoxes.Length ? selectionBoxes[selectionBoxIndex - 1].AttachPoint?.Code : null;
    }
}
