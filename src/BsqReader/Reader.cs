/*
 * Builds a list of renderable instances from a parser's block sequence, all during construction.
 * Leading PRDF blocks fill two lookup tables, IFC type names and materials, keyed by a 16-bit
 * value. At the first non-PRDF block the same enumerator passes to ReadEntities. That method
 * records geometry blocks and tracks type and material values set by EPRP and TPRP blocks. Each
 * TRAF block then resolves its geometry, type name and material into one instance, so a geometry
 * must appear before any TRAF that references it.
 */
using System;
using System.Collections.Generic;

namespace BsqReader
{
	public class Reader
	{
		public Dictionary<ushort, string> ifcTypes;
		public List<RenderableInstance> Instances { get; private set; }
		public Dictionary<ushort, Material> customMaterials;
		public Dictionary<uint, AbstractGeomBlock> geometries;

		public Reader(Parser parser)
		{
			ifcTypes = new Dictionary<ushort, string>();
			customMaterials = new Dictionary<ushort, Material>();
			geometries = new Dictionary<uint, AbstractGeomBlock>();
			Instances = new List<RenderableInstance>();

			var enumerator = parser.Blocks.GetEnumerator();

			// ReadEntities is reached only from here, so a block stream with no non-PRDF block
			// yields empty geometry and instance lists.
			ReadPrdfs(enumerator);
		}

		private void ReadPrdfs(IEnumerator<Block> blockEnum)
		{
			while (blockEnum.MoveNext())
			{
				var block = blockEnum.Current;

				if (block.BlockType == BlockTypeEnum.PRDF)
				{
					PrdfBlock prdf = (PrdfBlock)block;

					if (prdf.PrdfType == PrdfTypeEnum.PRDF_IFC_TYPE)
					{
						var ifcPrdf = (PrdfIfcTypeBlock)prdf;
						// Dictionary.Add throws on a repeated key, so a duplicate PRDF value
						// aborts construction.
						ifcTypes.Add(ifcPrdf.PrdfValue, ifcPrdf.IfcType);
					}
					else if (prdf.PrdfType == PrdfTypeEnum.PRDF_MATERIAL)
					{
						var matPrdf = (PrdfMaterialBlock)prdf;
						float[] rgba = matPrdf.RGBA;
						// Each component, alpha included, is blended 10% toward 1 as c*0.9+0.1;
						// for example 0.5 becomes 0.55, 0 becomes 0.1 and 1 stays 1.
						float alpha = 0.1F;
						float beta = alpha;
						float mul = 1F - beta;
						Material mat = new Material(rgba[0] * mul + beta, rgba[1] * mul + beta, rgba[2] * mul + beta, rgba[3] * mul + beta, matPrdf.PrdfValue);
						customMaterials.Add(matPrdf.PrdfValue, mat);
					}
				}
				else
				{ // No more prdf blocks...
					// The enumerator already sits on this non-PRDF block, and ReadEntities
					// consumes the rest of the stream, so the loop must stop here.
					ReadEntities(blockEnum);
					break;
				}
			}
		}

		private void ReadEntities(IEnumerator<Block> blockEnum)
		{
			// uint.MaxValue marks "not set"; real values come from ushort fields and can never
			// reach it.
			uint ifcType = UInt32.MaxValue;
			uint matType = UInt32.MaxValue;
			uint ifcTypePrev = UInt32.MaxValue;
			uint matTypePrev = UInt32.MaxValue;
			bool eprpActive = false;
			string guid = string.Empty;

			// A do-while is used so the block already current when this is called is processed
			// before advancing.
			do
			{
				Block block = blockEnum.Current;

				if (block.BlockType == BlockTypeEnum.PRDF)
				{
					throw new InvalidOperationException("Unexpected block type:PRDF");
				}

				if (block.BlockType == BlockTypeEnum.TGEO || block.BlockType == BlockTypeEnum.GEOM)
				{
					var tgeom = (AbstractGeomBlock)block;
					// A repeated geometry id throws from Dictionary.Add.
					geometries.Add(tgeom.GetGeomId(), tgeom);
				}
				else if (block.BlockType == BlockTypeEnum.EPRP)
				{
					var eprp = (EprpBlock)block;
					
					// After an ENTY, the first EPRP clears both entity-level values, so a new
					// entity does not inherit the previous one's type or material. Later EPRPs for
					// the same entity accumulate.
					if (eprpActive)
					{
						eprpActive = false;
						ifcType = uint.MaxValue;
						matType = uint.MaxValue;
					}

					PrdfTypeEnum type = eprp.PrdfType;
					ushort val = eprp.Val;

					if (type == PrdfTypeEnum.PRDF_IFC_TYPE)
						ifcType = val;
					else if (type == PrdfTypeEnum.PRDF_MATERIAL)
						matType = val;
				}
				else if (block.BlockType == BlockTypeEnum.TPRP)
				{
					var tprp = (TprpBlock)block;

					PrdfTypeEnum type = tprp.PrdfType;
					ushort val = tprp.Val;

					if (type == PrdfTypeEnum.PRDF_IFC_TYPE)
						ifcTypePrev = val;
					else if (type == PrdfTypeEnum.PRDF_MATERIAL)
						matTypePrev = val;
				}
				else if (block.BlockType == BlockTypeEnum.ENTY)
				{
					var enty = (EntyBlock)block;
					guid = enty.Guid;
					eprpActive = true;
				}
				else if (block.BlockType == BlockTypeEnum.TRAF)
				{
					var trafBlock = (TrafBlock)block;

					// A pending TPRP value takes precedence over the entity-level EPRP value.
					uint curType = ifcTypePrev == uint.MaxValue ? ifcType : ifcTypePrev;
					uint curMaterial = matTypePrev == uint.MaxValue ? matType : matTypePrev;

					AbstractGeomBlock geomBlock = null;

					if (!geometries.TryGetValue(trafBlock.GeomId, out geomBlock)){
						throw new InvalidOperationException("Found traf with unknown geomid");
					}

					string typeAsString = string.Empty;

					if (curType == uint.MaxValue)
						typeAsString = string.Empty;
					else
					{
						if (curType > ushort.MaxValue || curType < 0)
							throw new InvalidOperationException("Curtype is out of bounds!");

						ushort curTypeFinal = (ushort)curType;

						if (!ifcTypes.TryGetValue(curTypeFinal, out typeAsString))
						{
							throw new InvalidOperationException("TPRP or EPRP pointing to unspecified type");
						}
					}

					Material curMat = null;

					// With no material set, a fixed fallback color with id 0 is used.
					if (curMaterial == uint.MaxValue)
						curMat = new Material(1.0F, 0.412F, 0.706F, 1.0F, 0);
					else
					{
						if (curMaterial < 0 || curMaterial > ushort.MaxValue)
							throw new InvalidOperationException("Curmaterial is out of bounds!");

						ushort matFinal = (ushort)curMaterial;
						if (!customMaterials.TryGetValue(matFinal, out curMat))
						{
							throw new InvalidOperationException("TPRP or EPRP pointing to unspecified material.");
						}
					}

					if (curMat == null)
						throw new InvalidOperationException("Material not set");

					RenderableInstance rendererInstance = new RenderableInstance
					{
						EntityId = guid,
						Transform = trafBlock,
						Geometry = geomBlock,
						Material = curMat,
						Type = typeAsString
					};

					Instances.Add(rendererInstance);

					// TPRP values apply to one TRAF only, while EPRP values persist for later
					// TRAFs of the same entity.
					matTypePrev = UInt32.MaxValue;
					ifcTypePrev = UInt32.MaxValue;
				}
			} while (blockEnum.MoveNext());
		}
	}
}
